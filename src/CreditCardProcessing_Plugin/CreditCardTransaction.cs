/*
 * Runs as a Dynamics CRM plugin when a credit card transaction record is created, and charges the
 * linked card through Authorize.Net or PayPal, then writes the gateway's outcome back onto that
 * record. Execute checks plugin depth and a licensing record, then loads the transaction, its
 * credit card, and the gateway configuration record the card points to, and picks a gateway from
 * that configuration's option value. The Authorize.Net path decrypts a stored customer profile id
 * and payment profile id and either authorizes or authorizes and captures. The PayPal path
 * decrypts the card number and expiry and sends a DoDirectPayment authorization. Results are saved
 * with a single Update, after which DeactivateCreditCard or DeactivateTransaction may change
 * record state. GetAPILogin and GetAutoTranNumber are standalone helpers that look up gateway
 * settings and issue sequential numbers.
 */
namespace CreditCardProcessing_Plugin
{
    #region Namespaces

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Web.Services.Protocols;
    using AuthorizeNet;

    #endregion

    /// <summary>
    /// The class holds no fields, so nothing carries over between Execute calls. Every helper
    /// receives the organization service as a parameter instead of sharing one.
    /// </summary>
    public class CreditCardTransaction : IPlugin
    {
        #region Events and Methods

            #region Execute

        /// <summary>
        /// Produces its result only through side effects: it either updates the triggering record
        /// with the gateway outcome, or throws InvalidPluginExecutionException so the platform
        /// reports the message as the error for the operation. Messages other than create pass the
        /// licensing check and the record retrieval, then do nothing.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // The execution context supplies the triggering record's logical name and id, the
            // message name, the calling user and the current depth, and every later step reads
            // from it.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as context.UserId, so all retrieves, updates and state changes
            // below use that user's privileges.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // Depth grows each time a plugin's own service calls trigger further pipeline steps.
            // Stopping beyond depth four bounds re-entry that the Update and SetState calls
            // further down could cause.
            if (context.Depth <= 4)
            {


                // The licensing check comes before any record is read or any gateway is contacted.
                // An invalid or missing licence therefore stops the operation before anything is
                // charged.
                if (!LicensingKeyValidate(service))
                {
                    throw new InvalidPluginExecutionException("Not a valid license key , please contact LANTEBEX.");
                }

                // Retrieves the primary record by whatever entity name the context carries. The
                // step must therefore be registered on an entity that defines every column listed
                // here, or Retrieve fails. The retrieved copy is later modified and passed to
                // Update as a whole.
                Entity transactionEntity = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(new string[] { "mtccc_regarding", "mtccc_regardingaccount", "mtccc_creditcard", "mtccc_amount", "mtccc_transactionid", "mtccc_transactionresult", "mtccc_transactiondate", "mtccc_authorizationid", "mtccc_name", "ownerid", "mtccc_order", "mtccc_invoice", "mtccc_authorizetransactionstatus","mtccc_capture" }));

                // Guid.Empty stands in for a record that has no owner value, which keeps the
                // exception-user comparison below a plain Guid test.
                Guid ownerId = transactionEntity.Contains("ownerid") ? transactionEntity.GetAttributeValue<EntityReference>("ownerid").Id : Guid.Empty;

                // Filled only on the Authorize.Net path from the decrypted card token. Both ids
                // must end up non-empty for a charge to be sent.
                string customerProfileId = "";
                string customerPaymentId = "";

                // Receives the gateway's raw settlement status code. Two known codes are rewritten
                // into readable labels before being stored.
                string transactionStatus = "";
                string cardCode = "";
                string authorizationIDNumber = "";

                // Refers to whichever Authorize.Net call actually ran, so the code after it reads
                // one response regardless of the capture choice.
                IGatewayResponse response = null;

                // Set only when the capture path runs. Its non-null value later decides whether
                // the transaction record is deactivated after saving.
                IGatewayResponse captureResponse = null;

                // Holds the capture option's integer value as text. Only the value "1" selects
                // authorize-and-capture.
                string capture = "";
                // Zero means no amount was found, and both gateway paths refuse to charge a zero
                // amount.
                decimal amount = 0.00m;
                // Passed empty to the Authorize.Net order, and rebuilt on the PayPal path to hold
                // the expiry date.
                StringBuilder sb = new StringBuilder();

                // Only the create message is handled. The comparison is lowercased so differences
                // in message-name casing do not matter.
                if (context.MessageName.ToLower() == "create")
                {
                    // Any exception raised below, including those already wrapped deeper in, ends
                    // in the catch blocks at the bottom. Those blocks rethrow it as a new
                    // InvalidPluginExecutionException that carries only the message.
                    try
                    {
                        // A transaction that has neither a regarding reference nor a regarding
                        // account is skipped silently. No charge is made and nothing is written.
                        if (transactionEntity != null && (transactionEntity.Contains("mtccc_regarding") || transactionEntity.Contains("mtccc_regardingaccount")))
                        {
                            Guid creditCardID = transactionEntity.GetAttributeValue<EntityReference>("mtccc_creditcard").Id;
                            // One retrieve fetches the card fields both gateways need: the gateway
                            // lookup, the encrypted token, the card type and card code, and the
                            // billing name and address.
                            Entity creditCardEntity = service.Retrieve("mtccc_creditcard", creditCardID, new ColumnSet(new string[] { "mtccc_paymentgateway", "mtccc_encryptedtoken", "mtccc_name", "mtccc_type", "mtccc_address1_line1", "mtccc_address1_line2", "mtccc_address1_line3", "mtccc_bill_to_city", "mtccc_billtostate", "mtccc_bill_to_country", "mtccc_bill_to_zip", "mtccc_billtofirstname", "mtccc_lastname", "mtccc_bill_to_email", "mtccc_cardcode" }));
                            // If the card has no gateway lookup, processing stops here without an
                            // error.
                            if (creditCardEntity != null && creditCardEntity.Contains("mtccc_paymentgateway"))
                            {
                                // The id of the card's gateway lookup is used directly as the id
                                // of an mtccc_authorization record. That record holds the API
                                // credentials and the gateway choice.
                                Guid paymentGateWay = creditCardEntity.GetAttributeValue<EntityReference>("mtccc_paymentgateway").Id;

                                if (paymentGateWay != Guid.Empty)
                                {
                                    Entity authoriseEntity = service.Retrieve("mtccc_authorization", paymentGateWay, new ColumnSet(new string[] { "mtccc_exceptionuser", "mtccc_paymentgateway", "mtccc_connectiontype", "mtccc_apitransactionkey", "mtccc_username", "mtccc_password", "mtccc_signature", "mtccc_apilogin" }));
                                    if (authoriseEntity != null)
                                    {
                                        // Blocks the charge when the transaction's owner is the
                                        // user named as the exception user on the gateway
                                        // configuration.
                                        if (ownerId == (authoriseEntity.Contains("mtccc_exceptionuser") ? authoriseEntity.GetAttributeValue<EntityReference>("mtccc_exceptionuser").Id : Guid.Empty))
                                        {
                                            throw new InvalidPluginExecutionException("Unauthorized access.");
                                        }

                                        // Without the gateway option set the branch cannot be
                                        // chosen, so the missing value is reported as a
                                        // credentials problem.
                                        if (!authoriseEntity.Contains("mtccc_paymentgateway"))
                                        {
                                            throw new InvalidPluginExecutionException("Use Valid API Credentials");
                                        }

                                        // The two gateway branches are separate if statements
                                        // rather than an else-if chain. Because both test the same
                                        // option value, at most one of them runs.
                                        if (((OptionSetValue)authoriseEntity.Attributes["mtccc_paymentgateway"]).Value == 621260000)//Authorize.net
                                        {
                                            #region Authorize.Net

                                            // Both the API login and the transaction key must be
                                            // present. Otherwise the Authorize.Net branch ends
                                            // without charging and without reporting anything.
                                            if (authoriseEntity.Contains("mtccc_apilogin") && authoriseEntity.Contains("mtccc_apitransactionkey"))
                                            {
                                                string loginID = authoriseEntity.Attributes["mtccc_apilogin"].ToString();

                                                string transKey = authoriseEntity.Attributes["mtccc_apitransactionkey"].ToString();
                                                
                                                // Converts the connection type to a boolean. True
                                                // selects live mode, while false or a missing value
                                                // falls back to the two-argument CustomerGateway
                                                // constructor and its default mode.
                                                bool connectionMode = authoriseEntity.Contains("mtccc_connectiontype") ? Convert.ToBoolean(authoriseEntity.Attributes["mtccc_connectiontype"]) : false;

                                                string orderNumber = "";
                                                CustomerGateway cGateway;
                                                if (!connectionMode)
                                                {
                                                    cGateway = new CustomerGateway(loginID, transKey);
                                                }
                                                else
                                                {
                                                    // Only this constructor passes ServiceMode.Live
                                                    // explicitly.
                                                    cGateway = new CustomerGateway(loginID, transKey, ServiceMode.Live);
                                                }


                                                // The token field holds an encrypted profile id and
                                                // an encrypted payment profile id joined by '$'. On
                                                // the PayPal path, the same attribute is read as
                                                // three '$'-separated fields instead.
                                                if (creditCardEntity.Contains("mtccc_encryptedtoken"))
                                                {
                                                    customerPaymentId = creditCardEntity.Attributes["mtccc_encryptedtoken"].ToString();
                                                }

                                                if (transactionEntity.Contains("mtccc_amount"))
                                                {
                                                    // The Money attribute is unwrapped to its decimal
                                                    // value, so the currency on the record is not passed
                                                    // to the gateway.
                                                    amount = ((Money)transactionEntity.Attributes["mtccc_amount"]).Value;
                                                }

                                                // The related order's number becomes the gateway
                                                // invoice number. A missing order, or an order
                                                // without a number, leaves it empty.
                                                if (transactionEntity.Contains("mtccc_order"))
                                                {
                                                    Guid salesOrderID = transactionEntity.GetAttributeValue<EntityReference>("mtccc_order").Id;
                                                    Entity salesOrderEntity = service.Retrieve("salesorder", salesOrderID, new ColumnSet(new string[] { "ordernumber" }));
                                                    if (salesOrderEntity != null && salesOrderEntity.Contains("ordernumber"))
                                                    {
                                                        orderNumber = salesOrderEntity.Attributes["ordernumber"].ToString();
                                                    }
                                                }

                                                // This check runs after the order check, so when
                                                // both an order and an invoice are linked, the
                                                // invoice number replaces the order number.
                                                if (transactionEntity.Contains("mtccc_invoice"))
                                                {
                                                    Guid invoiceID = transactionEntity.GetAttributeValue<EntityReference>("mtccc_invoice").Id;
                                                    Entity invoiceEntity = service.Retrieve("invoice", invoiceID, new ColumnSet(new string[] { "invoicenumber" }));
                                                    if (invoiceEntity != null && invoiceEntity.Contains("invoicenumber"))
                                                    {
                                                        orderNumber = invoiceEntity.Attributes["invoicenumber"].ToString();
                                                    }
                                                }
                                                // Until it is split here, customerPaymentId holds the whole token: the
                                                // encrypted profile id and payment profile id joined by '$'.
                                                if (customerPaymentId != "" && customerPaymentId != string.Empty)
                                                {
                                                    char[] delimiter = { '$' };
                                                    // For a token "A$B", fields[0] is "A" and fields[1]
                                                    // is "B", and each is decrypted separately with the
                                                    // same passphrase. A token with no '$' yields only
                                                    // one field, and reading fields[1] then throws,
                                                    // which the outer catch rewraps.
                                                    string[] fields = customerPaymentId.Split(delimiter);
                                                    customerProfileId = StringCipher.Decrypt(fields[0], "YOUR_PASSPHRASE");
                                                    customerPaymentId = StringCipher.Decrypt(fields[1], "YOUR_PASSPHRASE");
                                                }
                                                // The charge is attempted only when both decrypted
                                                // ids are non-empty and the amount is not zero. If
                                                // any of these fails, the branch ends silently
                                                // without calling the gateway or updating the
                                                // record.
                                                if (customerProfileId != "" && customerPaymentId != "" && customerProfileId != string.Empty && customerPaymentId != string.Empty && amount != 0.00m)
                                                {
                                                    try
                                                    {
                                                        Customer customer = null;
                                                        try
                                                        {
                                                            // Fetching the customer profile first confirms that
                                                            // the stored profile id still exists at the gateway
                                                            // before any money is requested.
                                                            customer = cGateway.GetCustomer(customerProfileId);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Recognises the gateway's not-found text and
                                                            // replaces it with a message asking the user to
                                                            // re-add the card. Every other exception is rethrown
                                                            // unchanged.
                                                            if (ex.Message.Contains("The record cannot be found."))
                                                            {
                                                                throw new InvalidPluginExecutionException("Credit card doesn't exist kindly add it again.");
                                                            }
                                                            throw;
                                                        }

                                                        // A returned customer without a profile id is
                                                        // treated the same as a missing customer.
                                                        if (customer == null || customer.ProfileID == null)
                                                        {
                                                            throw new InvalidPluginExecutionException("Customer is not exist at Authorize.Net");
                                                        }
                                                        if (amount == 0.00m)
                                                        {
                                                            throw new InvalidPluginExecutionException("Amount must not be zero");
                                                        }
                                                        // Builds the order from the profile id, the payment
                                                        // profile id and the empty sb text. An order number
                                                        // that is empty or only whitespace becomes an empty
                                                        // invoice number. For example, an order number of "
                                                        // " is sent as "", while "ORD-12" is sent unchanged.
                                                        AuthorizeNet.Order order = new AuthorizeNet.Order(customerProfileId, customerPaymentId, sb.ToString()) { InvoiceNumber = orderNumber == string.Empty || orderNumber.Trim() == "" ? "" : orderNumber, Amount = amount };

                                                        //create a new AIM Authorization response;


                                                        if (transactionEntity.Attributes.Contains("mtccc_capture"))
                                                        {
                                                            // Reads the capture option value as text for the
                                                            // comparison with "1" below.
                                                            capture = ((OptionSetValue)transactionEntity.Attributes["mtccc_capture"]).Value.ToString();
                                                        }
                                                        if (creditCardEntity.Attributes.Contains("mtccc_cardcode"))
                                                        {
                                                            cardCode = creditCardEntity.Attributes["mtccc_cardcode"].ToString();
                                                        }
                                                        if (transactionEntity.Attributes.Contains("mtccc_authorizationid"))
                                                        {
                                                            authorizationIDNumber = transactionEntity.Attributes["mtccc_authorizationid"].ToString();
                                                        }

                                                        // Capture value "1" authorizes and captures in one
                                                        // call, and captureResponse is kept so the record
                                                        // can be deactivated after saving. Any other value,
                                                        // or no value, only authorizes.
                                                        if (capture == "1")
                                                        {
                                                            captureResponse = cGateway.AuthorizeAndCapture(order);
                                                            response = captureResponse;
                                                        }
                                                        else
                                                        {
                                                            response = cGateway.Authorize(order);
                                                        }
                                                        // Success is judged by an exact match on the
                                                        // gateway's approval message text. Any other text is
                                                        // handled as a decline: the transaction id and
                                                        // message are still recorded, but the date,
                                                        // authorization code and name are left as they were.
                                                        if (response.Message != "This transaction has been approved.")
                                                        {
                                                            if (transactionEntity.Attributes.Contains("mtccc_transactionid"))
                                                            {
                                                                transactionEntity.Attributes["mtccc_transactionid"] = response.TransactionID;
                                                            }
                                                            else
                                                            {
                                                                transactionEntity.Attributes.Add("mtccc_transactionid", response.TransactionID);
                                                            }
                                                            if (transactionEntity.Attributes.Contains("mtccc_transactionresult"))
                                                            {
                                                                transactionEntity.Attributes["mtccc_transactionresult"] = response.Message;
                                                            }
                                                            else
                                                            {
                                                                transactionEntity.Attributes.Add("mtccc_transactionresult", response.Message);
                                                            }
                                                            // The card record is deactivated only for the
                                                            // invalid-card-number message, compared without
                                                            // regard to case. Other declines leave the card
                                                            // active.
                                                            if (response.Message.ToLower() == "The credit card number is invalid.".ToLower())
                                                            {
                                                                DeactivateCreditCard("mtccc_creditcard", creditCardID, service);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Attributes that were retrieved with a value
                                                            // already exist in the collection and are
                                                            // overwritten. Those absent from the retrieve are
                                                            // added, so both cases reach the final Update.
                                                            if (transactionEntity.Attributes.Contains("mtccc_transactionid"))
                                                            {
                                                                transactionEntity.Attributes["mtccc_transactionid"] = response.TransactionID;
                                                            }
                                                            else
                                                            {
                                                                transactionEntity.Attributes.Add("mtccc_transactionid", response.TransactionID);
                                                            }

                                                            if (transactionEntity.Attributes.Contains("mtccc_transactionresult"))
                                                            {
                                                                transactionEntity.Attributes["mtccc_transactionresult"] = response.Message;
                                                            }
                                                            else
                                                            {
                                                                transactionEntity.Attributes.Add("mtccc_transactionresult", response.Message);
                                                            }

                                                            if (transactionEntity.Attributes.Contains("mtccc_transactiondate"))
                                                            {
                                                                // The transaction date is the plugin server's local
                                                                // time at processing, not a time reported by the
                                                                // gateway.
                                                                transactionEntity.Attributes["mtccc_transactiondate"] = DateTime.Now;
                                                            }
                                                            else
                                                            {
                                                                transactionEntity.Attributes.Add("mtccc_transactiondate", DateTime.Now);
                                                            }
                                                            // The gateway's authorization code replaces any
                                                            // authorization id already on the record.
                                                            if (transactionEntity.Attributes.Contains("mtccc_authorizationid"))
                                                            {
                                                                transactionEntity.Attributes["mtccc_authorizationid"] = response.AuthorizationCode;
                                                            }
                                                            else
                                                            {
                                                                transactionEntity.Attributes.Add("mtccc_authorizationid", response.AuthorizationCode);
                                                            }

                                                            string transactionName = string.Empty;
                                                            // Only mtccc_regarding supplies the name prefix on
                                                            // this path. A record linked only through
                                                            // mtccc_regardingaccount gets just the card name.
                                                            if (transactionEntity.Attributes.Contains("mtccc_regarding"))
                                                            {
                                                                transactionName = transactionEntity.GetAttributeValue<EntityReference>("mtccc_regarding").Name;
                                                            }

                                                            StringBuilder transactionNameConstructor = new StringBuilder();
                                                            transactionNameConstructor.Append(transactionName);
                                                            // The regarding name and the card name are joined
                                                            // with no separator. For example, "Order A" plus
                                                            // "Card B" gives "Order ACard B".
                                                            transactionNameConstructor.Append(creditCardEntity.Attributes["mtccc_name"].ToString());

                                                            string tranName = transactionNameConstructor.ToString();

                                                            if (tranName != string.Empty)
                                                            {
                                                                // The name is overwritten only if the record already
                                                                // had a value for it. A record whose name was empty
                                                                // keeps no name here, unlike the PayPal path, which
                                                                // always sets it.
                                                                if (transactionEntity.Attributes.Contains("mtccc_name"))
                                                                {
                                                                    transactionEntity.Attributes["mtccc_name"] = tranName;
                                                                }
                                                            }
                                                        }
                                                        if (response != null)
                                                        {
                                                            // Asks the gateway for the settlement status of the
                                                            // transaction id just returned. Approved and
                                                            // declined responses both go through this lookup.
                                                            transactionStatus = cGateway.GetTransactionDetail(response.TransactionID);
                                                            // Maps the two known status codes to readable
                                                            // labels. For example, "authorizedPendingCapture" is
                                                            // stored as "Authorized/Pending Capture", and any
                                                            // other code is stored as returned.
                                                            if (transactionStatus == "capturedPendingSettlement")
                                                            {
                                                                transactionStatus = "Captured/Pending Settlement";
                                                            }
                                                            if (transactionStatus == "authorizedPendingCapture")
                                                            {
                                                                transactionStatus = "Authorized/Pending Capture";
                                                            }
                                                            transactionEntity.Attributes["mtccc_authorizetransactionstatus"] = transactionStatus;
                                                        }
                                                        else
                                                        {
                                                            // The gateway status lookup and label mapping are
                                                            // repeated here for the else branch.
                                                            transactionStatus = cGateway.GetTransactionDetail(response.TransactionID);
                                                            if (transactionStatus == "capturedPendingSettlement")
                                                            {
                                                                transactionStatus = "Captured/Pending Settlement";
                                                            }
                                                            if (transactionStatus == "authorizedPendingCapture")
                                                            {
                                                                transactionStatus = "Authorized/Pending Capture";
                                                            }
                                                            transactionEntity.Attributes["mtccc_authorizetransactionstatus"] = transactionStatus;
                                                        }
                                                    }
                                                    catch (InvalidPluginExecutionException ex)
                                                    {
                                                        // Creating a fresh exception keeps only the message.
                                                        // The original stack trace and inner exception are
                                                        // not carried into what the platform reports.
                                                        throw new InvalidPluginExecutionException(ex.Message);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        throw new InvalidPluginExecutionException(ex.Message);
                                                    }

                                                    // All collected changes go out in one Update.
                                                    // Because this call sits after the try block, it
                                                    // runs only when no exception was thrown, so
                                                    // declines are saved but gateway errors are not.
                                                    service.Update(transactionEntity);
                                                    // A captured transaction has its state changed only
                                                    // after its results have been saved by the Update
                                                    // above.
                                                    if (captureResponse != null)
                                                    {
                                                        DeactivateTransaction(transactionEntity.LogicalName, transactionEntity.Id, service);
                                                    }
                                                }
                                            }
                                            #endregion
                                        }
                                        // PayPal path. It always sends an authorization and never
                                        // a capture, and it neither deactivates records nor looks
                                        // up settlement status.
                                        if (((OptionSetValue)authoriseEntity.Attributes["mtccc_paymentgateway"]).Value == 621260001)//Paypal
                                        {
                                            #region Paypal

                                            //*******************************************************Paypal  
                                            if (authoriseEntity != null)
                                            {
                                                // The username, password and signature must all be
                                                // present. If any is missing, the branch ends
                                                // without charging and without an error.
                                                if (authoriseEntity.Contains("mtccc_username") && authoriseEntity.Contains("mtccc_password") && authoriseEntity.Contains("mtccc_signature"))
                                                {
                                                    PaypalGatewayConnection paypalGateWay = new PaypalGatewayConnection();
                                                    //Fill the Constructor    
                                                    PayPalGatewayRequest objRequest = new PayPalGatewayRequest();
                                                    //Constructing the request Type    
                                                    objRequest.ServerType = authoriseEntity.Contains("mtccc_connectiontype") ? (Convert.ToBoolean(authoriseEntity.Attributes["mtccc_connectiontype"]) ? ConnectionMode.Live : ConnectionMode.Test) : ConnectionMode.Test;
                                                    //Constructing the Request object    
                                                    objRequest.UserName = authoriseEntity.Attributes["mtccc_username"].ToString();
                                                    objRequest.Pwd = authoriseEntity.Attributes["mtccc_password"].ToString();
                                                    objRequest.Signature = authoriseEntity.Attributes["mtccc_signature"].ToString();
                                                    // The API version, the DoDirectPayment method and
                                                    // the Authorization action are fixed, so each
                                                    // request asks PayPal only to authorize the amount.
                                                    objRequest.Version = "3.2";
                                                    objRequest.Method = "DoDirectPayment";
                                                    objRequest.Action = "Authorization";
                                                    amount = transactionEntity.Contains("mtccc_amount") ? ((Money)transactionEntity.Attributes["mtccc_amount"]).Value : 0.00m;
                                                    // Formats with the invariant culture and exactly two
                                                    // decimals, so 12.5 becomes "12.50" whatever the
                                                    // server's regional settings.
                                                    objRequest.Amount = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                                                    if (creditCardEntity.Contains("mtccc_type"))
                                                    {
                                                        string cardType = "";
                                                        // Maps the card type option values to PayPal card
                                                        // type names. An unmapped value sends an empty card
                                                        // type, and a missing type leaves CardType unset.
                                                        if (((OptionSetValue)creditCardEntity.Attributes["mtccc_type"]).Value == 962240000)
                                                        {
                                                            cardType = "Visa";
                                                        }
                                                        else if (((OptionSetValue)creditCardEntity.Attributes["mtccc_type"]).Value == 962240001)
                                                        {
                                                            cardType = "American Express";
                                                        }
                                                        else if (((OptionSetValue)creditCardEntity.Attributes["mtccc_type"]).Value == 962240002)
                                                        {
                                                            cardType = "Discover";
                                                        }
                                                        else if (((OptionSetValue)creditCardEntity.Attributes["mtccc_type"]).Value == 962240003)
                                                        {
                                                            cardType = "MasterCard";
                                                        }
                                                        objRequest.CardType = cardType;
                                                    }

                                                    char[] delimiter = { '$' };
                                                    // The token is read without a presence check. On
                                                    // this path it is split into three '$'-separated
                                                    // encrypted fields: the card number, the expiry
                                                    // month and the expiry year.
                                                    string[] fields = creditCardEntity.Attributes["mtccc_encryptedtoken"].ToString().Split(delimiter);
                                                    objRequest.CardNumber = StringCipher.Decrypt(fields[0], "YOUR_PASSPHRASE");
                                                    string ExpMonth = StringCipher.Decrypt(fields[1], "YOUR_PASSPHRASE");
                                                    string ExpYear = StringCipher.Decrypt(fields[2], "YOUR_PASSPHRASE");

                                                    // A fresh builder replaces sb, so the expiry is
                                                    // built from the month and year alone.
                                                    sb = new StringBuilder();

                                                    sb.Append(ExpMonth);
                                                    sb.Append(ExpYear);

                                                    // The expiry is the month text followed by the year
                                                    // text with nothing in between. If they decrypt to
                                                    // "07" and "2027", ExpDate is "072027".
                                                    objRequest.ExpDate = sb.ToString();
                                                    if (creditCardEntity.Contains("mtccc_cardcode"))
                                                    {
                                                        objRequest.CardCode = creditCardEntity.Attributes["mtccc_cardcode"].ToString();
                                                    }
                                                    if (creditCardEntity.Contains("mtccc_billtofirstname"))
                                                    {
                                                        objRequest.FirstName = creditCardEntity.Attributes["mtccc_billtofirstname"].ToString();
                                                    }
                                                    if (creditCardEntity.Contains("mtccc_lastname"))
                                                    {
                                                        objRequest.LastName = creditCardEntity.Attributes["mtccc_lastname"].ToString();
                                                    }
                                                    if (creditCardEntity.Contains("mtccc_address1_line1"))
                                                    {
                                                        objRequest.Street1 = creditCardEntity.Attributes["mtccc_address1_line1"].ToString();
                                                    }
                                                    if (creditCardEntity.Contains("mtccc_address1_line2"))
                                                    {
                                                        objRequest.Street2 = creditCardEntity.Attributes["mtccc_address1_line2"].ToString();
                                                    }
                                                    if (creditCardEntity.Contains("mtccc_bill_to_city"))
                                                    {
                                                        objRequest.City = creditCardEntity.Attributes["mtccc_bill_to_city"].ToString();
                                                    }
                                                    if (creditCardEntity.Contains("mtccc_billtostate"))
                                                    {
                                                        objRequest.State = creditCardEntity.Attributes["mtccc_billtostate"].ToString();
                                                    }
                                                    if (creditCardEntity.Contains("mtccc_bill_to_zip"))
                                                    {
                                                        objRequest.Zip = creditCardEntity.Attributes["mtccc_bill_to_zip"].ToString();
                                                    }
                                                    // A card with no billing country is sent with the
                                                    // country code "US".
                                                    if (!creditCardEntity.Contains("mtccc_bill_to_country"))
                                                    {
                                                        objRequest.CountryCode = "US";
                                                    }
                                                    else
                                                    {
                                                        objRequest.CountryCode = creditCardEntity.Attributes["mtccc_bill_to_country"].ToString();
                                                    }


                                                    if (creditCardEntity.Contains("mtccc_bill_to_email"))
                                                    {
                                                        objRequest.Email = creditCardEntity.Attributes["mtccc_bill_to_email"].ToString();
                                                    }

                                                    try
                                                    {
                                                        // Zero and negative amounts are refused before any
                                                        // request is made. This check also covers an amount
                                                        // that was missing on the record, since that case
                                                        // leaves amount at zero.
                                                        if (amount <= 0.00m)
                                                        {
                                                            throw new InvalidPluginExecutionException("Amount must not be zero");
                                                        }
                                                        else if (paypalGateWay.ProcessRequest(objRequest))
                                                        {
                                                            PaypalGatewayResponse paypalResponse = paypalGateWay.Response;

                                                            if (paypalResponse != null)
                                                            {
                                                                // Both success acknowledgements lead to the same
                                                                // handling: the id, message, date and generated name
                                                                // are recorded. Failure acknowledgements record only
                                                                // the id, message and date, and any other value
                                                                // changes nothing before the Update.
                                                                if (paypalResponse.ACK == "Success" || paypalResponse.ACK == "Success with Warning")
                                                                {
                                                                    if (transactionEntity.Attributes.Contains("mtccc_transactionid"))
                                                                    {
                                                                        transactionEntity.Attributes["mtccc_transactionid"] = paypalResponse.TransactionID;
                                                                    }
                                                                    else
                                                                    {
                                                                        transactionEntity.Attributes.Add("mtccc_transactionid", paypalResponse.TransactionID);
                                                                    }

                                                                    if (transactionEntity.Attributes.Contains("mtccc_transactionresult"))
                                                                    {
                                                                        transactionEntity.Attributes["mtccc_transactionresult"] = paypalResponse.Message;
                                                                    }
                                                                    else
                                                                    {
                                                                        transactionEntity.Attributes.Add("mtccc_transactionresult", paypalResponse.Message);
                                                                    }


                                                                    // The gateway's date text is parsed with the
                                                                    // server's current culture. Text that cannot be
                                                                    // parsed throws FormatException, which the general
                                                                    // catch below rewraps.
                                                                    DateTime TransactionDateTime = Convert.ToDateTime(paypalResponse.TransactionDate);
                                                                    if (transactionEntity.Attributes.Contains("mtccc_transactiondate"))
                                                                    {
                                                                        transactionEntity.Attributes["mtccc_transactiondate"] = TransactionDateTime;
                                                                    }
                                                                    else
                                                                    {
                                                                        transactionEntity.Attributes.Add("mtccc_transactiondate", TransactionDateTime);
                                                                    }

                                                                    // Unlike the Authorize.Net path, the regarding
                                                                    // account is used as the name prefix when no
                                                                    // regarding reference is set.
                                                                    string regardingName = string.Empty;
                                                                    if (transactionEntity.Attributes.Contains("mtccc_regarding"))
                                                                    {
                                                                        regardingName = transactionEntity.GetAttributeValue<EntityReference>("mtccc_regarding").Name;
                                                                    }
                                                                    else if (transactionEntity.Attributes.Contains("mtccc_regardingaccount"))
                                                                    {
                                                                        regardingName = transactionEntity.GetAttributeValue<EntityReference>("mtccc_regardingaccount").Name;
                                                                    }
                                                                    StringBuilder transactionNameConstructor = new StringBuilder();
                                                                    transactionNameConstructor.Append(regardingName);
                                                                    transactionNameConstructor.Append(creditCardEntity.Attributes["mtccc_name"].ToString());

                                                                    string tranName = transactionNameConstructor.ToString();

                                                                    // The combined name is always written when
                                                                    // non-empty, whether or not the record had a name
                                                                    // before.
                                                                    if (tranName != string.Empty)
                                                                    {
                                                                        transactionEntity.Attributes["mtccc_name"] = tranName;
                                                                    }
                                                                }
                                                                else if (paypalResponse.ACK == "Failure" || paypalResponse.ACK == "Failure with Warning")
                                                                {
                                                                    if (transactionEntity.Attributes.Contains("mtccc_transactionid"))
                                                                    {
                                                                        transactionEntity.Attributes["mtccc_transactionid"] = paypalResponse.TransactionID;
                                                                    }
                                                                    else
                                                                    {
                                                                        transactionEntity.Attributes.Add("mtccc_transactionid", paypalResponse.TransactionID);
                                                                    }

                                                                    if (transactionEntity.Attributes.Contains("mtccc_transactionresult"))
                                                                    {
                                                                        transactionEntity.Attributes["mtccc_transactionresult"] = paypalResponse.Message;
                                                                    }
                                                                    else
                                                                    {
                                                                        transactionEntity.Attributes.Add("mtccc_transactionresult", paypalResponse.Message);
                                                                    }


                                                                    // Failed authorizations are stamped with the
                                                                    // gateway's reported time in the same way as
                                                                    // successful ones.
                                                                    DateTime TransactionDateTime = Convert.ToDateTime(paypalResponse.TransactionDate);
                                                                    if (transactionEntity.Attributes.Contains("mtccc_transactiondate"))
                                                                    {
                                                                        transactionEntity.Attributes["mtccc_transactiondate"] = TransactionDateTime;
                                                                    }
                                                                    else
                                                                    {
                                                                        transactionEntity.Attributes.Add("mtccc_transactiondate", TransactionDateTime);
                                                                    }
                                                                }

                                                                // Saved only when PayPal returned a response object.
                                                                // Any acknowledgement outcome is written, including
                                                                // one that matched neither branch and so changed
                                                                // nothing.
                                                                service.Update(transactionEntity);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            throw new InvalidPluginExecutionException("request null");
                                                        }
                                                    }

                                                    catch (SoapException ex)
                                                    {
                                                        // SOAP faults, plugin exceptions and all other
                                                        // exceptions are rethrown as
                                                        // InvalidPluginExecutionException with only their
                                                        // message kept.
                                                        throw new InvalidPluginExecutionException(ex.Message);
                                                    }
                                                    catch (InvalidPluginExecutionException ex)
                                                    {
                                                        throw new InvalidPluginExecutionException(ex.Message);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        throw new InvalidPluginExecutionException(ex.Message);
                                                    }
                                                }
                                            }
                                            #endregion
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (InvalidPluginExecutionException ex)
                    {
                        // This outer layer also catches exceptions that inner blocks have already
                        // wrapped and wraps them again, so the message text reaches the platform
                        // unchanged.
                        throw new InvalidPluginExecutionException(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidPluginExecutionException(ex.Message);
                    }
                }

                #endregion
            }
        }

        #endregion

        #region Global Entities

        /// <summary>
        /// This method is used to get the API login id of authorize .Net
        /// </summary>
        /// <param name="gateWay"></param>
        /// <returns></returns>
        public Entity GetAPILogin(int gateWay, IOrganizationService _service)
        {
            // Looks up gateway configuration independently of Execute.
            QueryExpression queryType = new QueryExpression("mtccc_authorization");
            queryType.ColumnSet = new ColumnSet(new string[] { "mtccc_apilogin", "mtccc_apitransactionkey", "mtccc_username", "mtccc_password", "mtccc_signature", "mtccc_paymentgateway", "mtccc_ewayid", "mtccc_connectiontype" });
            // Only active configurations (statecode 0) with the requested gateway option value
            // qualify.
            queryType.Criteria.AddCondition("statecode", ConditionOperator.Equal, new object[] { 0 });
            queryType.Criteria.AddCondition("mtccc_paymentgateway", ConditionOperator.Equal, new object[] { gateWay });
            EntityCollection collection = _service.RetrieveMultiple(queryType);
            // The query has no sort order, so when several configurations match, which one is
            // returned is not fixed. Null is returned when none match.
            if ((collection != null) && (collection.Entities.Count > 0))
            {
                return collection.Entities[0];
            }
            return null;
        }

        /// <summary>
        /// This method is used to get the auto number for Credit card transaction
        /// </summary>
        /// <returns></returns>
        public string GetAutoTranNumber(IOrganizationService _service)
        {
            // Issues the next transaction number from a counter record named
            // mtccc_creditcardtransaction, and creates that record the first time it is needed.
            QueryExpression expression = new QueryExpression("mtccc_autonumber");
            expression.ColumnSet = new ColumnSet(new string[] { "mtccc_autonumberenabled", "mtccc_currentvalue", "mtccc_name", "mtccc_numberofdigits", "mtccc_prefix", "mtccc_startingvalue" });
            expression.Criteria.AddCondition("mtccc_name", ConditionOperator.Equal, new object[] { "mtccc_creditcardtransaction" });
            expression.Criteria.AddCondition("statecode", ConditionOperator.Equal, new object[] { 0 });
            // The enabled flag is compared with the text "yes", so the counter record must store
            // it as that string in order to be found.
            expression.Criteria.AddCondition("mtccc_autonumberenabled", ConditionOperator.Equal, new object[] { "yes" });
            EntityCollection collection = _service.RetrieveMultiple(expression);
            // When no active, enabled counter exists, a new one is created with prefix CCPMT,
            // starting value 0 and current value 1, and the number 1 is returned.
            if ((collection == null) || !(collection.Entities.Count > 0))
            {
                int initialStart = 0;
                int initialCurrent = 1;
                Entity entity = new Entity("mtccc_autonumber");
                entity.Attributes.Add("mtccc_name", "mtccc_creditcardtransaction");
                entity.Attributes.Add("mtccc_prefix", "CCPMT");
                entity.Attributes.Add("mtccc_autonumberenabled", "yes");
                entity.Attributes.Add("mtccc_numberofdigits", 9);
                entity.Attributes.Add("mtccc_startingvalue", initialStart);
                entity.Attributes.Add("mtccc_currentvalue", initialCurrent);
                Guid id = _service.Create(entity);
                // The new counter is stored with current value 1 and immediately updated to 2, so
                // the next call returns number 2.
                entity.Attributes["mtccc_currentvalue"] = initialCurrent + 1;
                entity.Id = id;
                _service.Update(entity);
                int firstNumber = initialStart + initialCurrent;
                // Starting value 0 plus current value 1 gives 1, so the first number returned is
                // "CCPMT-000000001", nine digits after the dash.
                return ("CCPMT-00000000" + firstNumber.ToString());
            }
            int startingValue = Convert.ToInt32(collection.Entities[0].Attributes["mtccc_startingvalue"]);
            int currentValue = Convert.ToInt32(collection.Entities[0].Attributes["mtccc_currentvalue"]);
            string autoNumber = "";
            // The issued number is the starting value plus the current value. For example, a start
            // of 100 and a current value of 5 give 105.
            int nextNumber = startingValue + currentValue;
            // The zero padding is chosen by digit count so that the digits after the dash total
            // nine. For example, 105 has three digits and gets "-000000", giving prefix plus
            // "-000000105".
            if (nextNumber.ToString().Length == 1)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-00000000", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else if (nextNumber.ToString().Length == 2)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-0000000", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else if (nextNumber.ToString().Length == 3)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-000000", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else if (nextNumber.ToString().Length == 4)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-00000", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else if (nextNumber.ToString().Length == 5)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-0000", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else if (nextNumber.ToString().Length == 6)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-000", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else if (nextNumber.ToString().Length == 7)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-00", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else if (nextNumber.ToString().Length == 8)
            {
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-0", nextNumber };
                autoNumber = string.Concat(parts);
            }
            else
            {
                // Numbers with nine or more digits get no padding. For example, 1234567890
                // produces prefix plus "-1234567890".
                object[] parts = new object[] { collection.Entities[0].Attributes["mtccc_prefix"].ToString(), "-", nextNumber };
                autoNumber = string.Concat(parts);
            }
            // Only the current value is advanced by one. The read and the update are separate
            // calls, so the increment is not atomic.
            collection.Entities[0].Attributes["mtccc_currentvalue"] = Convert.ToInt32(collection.Entities[0].Attributes["mtccc_currentvalue"]) + 1;
            // Writes back the entire retrieved counter record with the incremented value.
            _service.Update(collection.Entities[0]);
            return autoNumber;
        }

        
        /// <summary>
        /// This method is used to deactivate Credit Card
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="cardId"></param>
        /// <param name="service"></param>
        public void DeactivateCreditCard(string entity, Guid cardId, IOrganizationService service)
        {
            // Changes the record's state through SetStateRequest. Execute calls this when the
            // gateway says the card number is invalid.
            SetStateRequest setStateRequest = new SetStateRequest();
            setStateRequest.EntityMoniker = new EntityReference();
            setStateRequest.EntityMoniker.Id = cardId;
            setStateRequest.EntityMoniker.Name = entity;
            setStateRequest.EntityMoniker.LogicalName = entity;
            // Moves the record to state code 1 with status code 2.
            setStateRequest.State = new OptionSetValue(1);
            setStateRequest.Status = new OptionSetValue(2);
            service.Execute(setStateRequest);
        }

        /// <summary>
        /// This method is used to deactivate Credit Card Transaction
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="transactionId"></param>
        /// <param name="service"></param>
        public void DeactivateTransaction(string entity, Guid transactionId, IOrganizationService service)
        {
            // Builds the same state change as DeactivateCreditCard, applied to the transaction
            // record named by the logical name passed in.
            SetStateRequest setStateRequest = new SetStateRequest();
            setStateRequest.EntityMoniker = new EntityReference();
            setStateRequest.EntityMoniker.Id = transactionId;
            setStateRequest.EntityMoniker.Name = entity;
            setStateRequest.EntityMoniker.LogicalName = entity;
            // Uses the same state code 1 and status code 2 as the card deactivation.
            setStateRequest.State = new OptionSetValue(1);
            setStateRequest.Status = new OptionSetValue(2);
            service.Execute(setStateRequest);
        }

        /// <summary>
        /// This method is used check the license key is valid or not.
        /// </summary>
        /// <returns></returns>
        private bool LicensingKeyValidate(IOrganizationService _service)
        {

            // Searches the licensing records by a fixed product name. ColumnSet(true) returns
            // every column, including the validity flag read below.
            QueryExpression query = new QueryExpression();
            query.EntityName = "lantebex_licensing";
            query.ColumnSet = new ColumnSet(true);
            query.Criteria.AddCondition("lantebex_name", ConditionOperator.Equal, new object[] { "LANTEBEXCreditCardProcessing" });

            var request = new RetrieveMultipleRequest
            {
                Query = query
            };

            // Sends the query as a RetrieveMultipleRequest through Execute. The result is the same
            // entity collection that RetrieveMultiple would return.
            var response = (RetrieveMultipleResponse)_service.Execute(request);

            if (response != null && response.EntityCollection.Entities.Count > 0)
            {
                // Only the first matching record is checked. It counts as valid only when its
                // validity flag is present and true, so a missing flag or false returns false.
                return (response.EntityCollection.Entities[0].Contains("lantebex_isvalid") && ((bool)response.EntityCollection.Entities[0]["lantebex_isvalid"]) ? true : false); ;
            }
            else
            {
                // No matching licensing record also returns false, which makes Execute reject the
                // operation.
                return false;
            }

        }

        #endregion
    }
}
