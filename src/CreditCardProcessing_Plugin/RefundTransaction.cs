/*
 * Refunds a card payment when a refund record is created, picking one of two gateway integrations
 * by an option value on the card's gateway configuration record. Execute continues only at depth 1
 * and only after LicensingKeyValidate accepts the licensing record. It then reads the refund, its
 * credit card, its original transaction and the gateway record, each lookup supplying the ID for
 * the next. One branch refunds through a stored customer profile and payment profile decrypted
 * from the card's token; the other sends a full-refund request built from username, password and
 * signature credentials. On success the refund takes the gateway's transaction ID as its name and
 * both records are deactivated; failures surface as InvalidPluginExecutionException carrying only
 * the message text.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using AuthorizeNet;
using AuthorizeNet.Api.Controllers.Bases;
using AuthorizeNet.Api.Contracts.V1;
using AuthorizeNet.Api.Controllers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;

namespace CreditCardProcessing_Plugin
{
    public class RefundTransaction : IPlugin
    {


        /// <summary>
        /// Sets the given record to state 1 and status 2 through SetStateRequest. Execute calls it
        /// with the hard-coded logical name mtccc_refund and the plugin's primary entity ID, only
        /// after the gateway has accepted the refund.
        /// </summary>
        public void DeactivateRefund(string entity, Guid refundId, IOrganizationService _service)
        {
            SetStateRequest stateRequest = new SetStateRequest()
            {
                EntityMoniker = new EntityReference(entity, refundId),
                State = new OptionSetValue(1), //Inactive Code is 1
                Status = new OptionSetValue(2)
            };
            _service.Execute(stateRequest);
        }


        /// <summary>
        /// Closes the original card transaction after a refund is accepted. The first branch passes
        /// the logical name mtccc_creditcardtransaction, and the second passes tran.LogicalName,
        /// which names the same entity because tran was retrieved under it.
        /// </summary>
        public void DeactivateTransaction(string entity, Guid tranID, IOrganizationService _service)
        {
            SetStateRequest stateRequest = new SetStateRequest()
            {
                EntityMoniker = new EntityReference(entity, tranID),
                State = new OptionSetValue(1), //Inactive Code is 1
                Status = new OptionSetValue(621260002) //Refunded status
            };
            _service.Execute(stateRequest);
        }
        public void Execute(IServiceProvider serviceProvider)
        {

            // Get a reference to the Organization service.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as context.UserId, so every retrieve, update and state change below
            // runs with that user's privileges rather than as the system.
            IOrganizationService _service = factory.CreateOrganizationService(context.UserId);
            ITracingService _tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // The Update and SetState calls made below can start nested pipeline executions at a
            // higher depth; returning there keeps this plugin from running again on its own
            // writes.
            if (context.Depth > 1) return;
            // With no licensing record, or with lantebex_isvalid missing or false, the plugin
            // returns without refunding and without raising an error.
            if (!LicensingKeyValidate(_service))
                return;
            _tracingService.Trace("Started Executing Refund Plugin");
            // The retrieve runs for any message the step is registered on, before the Create
            // check. Every other message ends right after this read with nothing written.
            Entity entity = _service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet("ownerid", "mtccc_account", "mtccc_contact", "mtccc_creditcard", "mtccc_transaction", "mtccc_refundamount", "mtccc_description", "mtccc_name"));
            // A missing owner gives Guid.Empty, which is then compared with the gateway's
            // exception user.
            Guid ownerId = (entity.Attributes.Contains("ownerid")) ? entity.GetAttributeValue<EntityReference>("ownerid").Id : Guid.Empty;
            string strConnLogin = "";
            string strConnTransactionKey = "";
            string customerProfileId = "";
            string customerPaymentId = "";
            string ccToken = "";
            bool connectionMode = false;
            decimal refundAmount = 0.00M;
            ICustomerGateway gateway;
            // ToLower makes the comparison case-insensitive, so "Create" and "create" both
            // qualify.
            if (context.MessageName.ToLower() == "create")
            {
                try
                {
                    // The account-or-contact test only gates entry. The credit card and
                    // transaction lookups on the next lines are read unconditionally, and
                    // GetAttributeValue returns null for an absent lookup, so reading .Id then
                    // throws NullReferenceException, which the outer catch rewraps.
                    if (entity != null && (entity.Contains("mtccc_account") || entity.Contains("mtccc_contact")))
                    {
                        Guid ccId = entity.GetAttributeValue<EntityReference>("mtccc_creditcard").Id;
                        Guid tranId = entity.GetAttributeValue<EntityReference>("mtccc_transaction").Id;
                        Entity tran = _service.Retrieve("mtccc_creditcardtransaction", tranId, new ColumnSet("mtccc_invoice", "mtccc_transactionid", "mtccc_authorizationid"));
                        Entity cc = _service.Retrieve("mtccc_creditcard", ccId, new ColumnSet("mtccc_paymentgateway", "mtccc_encryptedtoken"));
                        if (cc != null && cc.Contains("mtccc_paymentgateway"))
                        {
                            var gatewayID = cc.GetAttributeValue<EntityReference>("mtccc_paymentgateway").Id;
                            if (gatewayID != Guid.Empty)
                            {
                                Entity ePayGateway = _service.Retrieve("mtccc_authorization", gatewayID, new ColumnSet("mtccc_exceptionuser", "mtccc_paymentgateway", "mtccc_apitransactionkey", "mtccc_apilogin", "mtccc_connectiontype", "mtccc_username", "mtccc_password", "mtccc_signature"));
                                if (ePayGateway != null)
                                {
                                    // When neither the refund owner nor the exception user is set,
                                    // both sides are Guid.Empty, compare equal, and no refund is
                                    // sent.
                                    Guid exceptionUserId = (ePayGateway.Attributes.Contains("mtccc_exceptionuser")) ? ePayGateway.GetAttributeValue<EntityReference>("mtccc_exceptionuser").Id : Guid.Empty;

                                    if (!ownerId.Equals(exceptionUserId))
                                    {
                                        if (ePayGateway.Contains("mtccc_paymentgateway"))
                                        {
                                            // Option value 621260000 selects the branch that needs
                                            // an API login and transaction key; 621260001 below
                                            // selects the username, password and signature branch.
                                            // Any other value sends nothing and raises no error.
                                            if (((OptionSetValue)ePayGateway.Attributes["mtccc_paymentgateway"]).Value == 621260000)
                                            {
                                                if (ePayGateway.Contains("mtccc_apilogin") && ePayGateway.Contains("mtccc_apitransactionkey"))
                                                {
                                                    strConnLogin = ePayGateway.Attributes["mtccc_apilogin"].ToString();
                                                    strConnTransactionKey = ePayGateway.Attributes["mtccc_apitransactionkey"].ToString();
                                                    // Convert.ToBoolean turns the stored connection type
                                                    // into the live/test choice; true picks live, while
                                                    // false or a missing value picks the two-argument
                                                    // constructor, traced as test.
                                                    connectionMode = (ePayGateway.Contains("mtccc_connectiontype")) ? Convert.ToBoolean(ePayGateway.Attributes["mtccc_connectiontype"]) : false;
                                                    string invoiceNumber = "";
                                                    string transactionId = string.Empty, authorizationId = string.Empty;
                                                    if (!connectionMode)
                                                    {
                                                        gateway = new CustomerGateway(strConnLogin, strConnTransactionKey);
                                                        _tracingService.Trace("test gateway");
                                                    }
                                                    else
                                                    {

                                                        gateway = new CustomerGateway(strConnLogin, strConnTransactionKey, ServiceMode.Live);
                                                        _tracingService.Trace("live gateway");
                                                    }
                                                    if (cc.Contains("mtccc_encryptedtoken"))
                                                    {
                                                        ccToken = cc.Attributes["mtccc_encryptedtoken"].ToString();
                                                    }

                                                    if (entity.Contains("mtccc_refundamount"))
                                                    {
                                                        // The refund amount is a Money field, so its decimal
                                                        // Value is read. If the field is absent,
                                                        // refundAmount stays 0.00 and the guard before the
                                                        // gateway call skips the refund.
                                                        refundAmount = ((Money)entity.Attributes["mtccc_refundamount"]).Value;
                                                        _tracingService.Trace("amount : " + refundAmount);

                                                    }
                                                    // Query the Invoice to get the Invoice Number
                                                    if (tran.Contains("mtccc_invoice"))
                                                    {
                                                        Guid invoiceId = tran.GetAttributeValue<EntityReference>("mtccc_invoice").Id;
                                                        // The invoice number is looked up and traced, but it
                                                        // is not passed to the gateway call below.
                                                        Entity invoice = _service.Retrieve("invoice", invoiceId, new ColumnSet("invoicenumber"));
                                                        if (invoice != null && invoice.Attributes.Contains("invoicenumber"))
                                                        {
                                                            invoiceNumber = invoice.Attributes["invoicenumber"].ToString();
                                                            _tracingService.Trace("invoice id : " + invoiceNumber);
                                                        }
                                                    }
                                                    if (tran.Contains("mtccc_transactionid"))
                                                    {
                                                        transactionId = tran.Attributes["mtccc_transactionid"].ToString();
                                                        _tracingService.Trace("transaction ID : " + transactionId);
                                                    }
                                                    if (tran.Contains("mtccc_authorizationid"))
                                                    {
                                                        authorizationId = tran.Attributes["mtccc_authorizationid"].ToString();
                                                        _tracingService.Trace("authorizationID : " + authorizationId);
                                                    }
                                                    if (!(ccToken == "") && ccToken != string.Empty)
                                                    {
                                                        // The token is expected to hold two encrypted parts
                                                        // separated by '$', profile first and payment
                                                        // second; "A$B" splits into ["A", "B"]. A token with
                                                        // no '$' yields one element, so reading
                                                        // tokenParts[1] throws IndexOutOfRangeException,
                                                        // which the outer catch rewraps.
                                                        string[] tokenParts = ccToken.Split('$');
                                                        customerProfileId = StringCipher.Decrypt(tokenParts[0], "YOUR_PASSPHRASE");
                                                        customerPaymentId = StringCipher.Decrypt(tokenParts[1], "YOUR_PASSPHRASE");
                                                        _tracingService.Trace("profId decrypted");
                                                        _tracingService.Trace("paymentId decrypted");
                                                    }
                                                    if (entity.Attributes.Contains("mtccc_description"))
                                                    {
                                                        _ = entity.Attributes["mtccc_description"].ToString();
                                                        _tracingService.Trace("DESCRIPTION : " + authorizationId);
                                                    }
                                                    // Every one of these values must be present and the
                                                    // amount non-zero for a refund to be sent. If any is
                                                    // missing, the branch ends silently: no gateway
                                                    // call, no error, and the refund record stays active
                                                    // and unnamed. The authorization ID is required here
                                                    // even though Refund does not receive it.
                                                    if (customerProfileId != "" && customerPaymentId != "" && customerProfileId != string.Empty
                                                        && customerPaymentId != string.Empty && refundAmount != 0.00M && transactionId != string.Empty &&
                                                        transactionId != "" && authorizationId != string.Empty && authorizationId != "")
                                                    {
                                                        // The refund goes against the stored customer
                                                        // payment profile and the original transaction ID,
                                                        // for the amount taken from the refund record.
                                                        var response = gateway.Refund(customerProfileId, customerPaymentId, transactionId, refundAmount);
                                                        // Only response code "1" counts as success. No
                                                        // response, or any other code, throws before the
                                                        // name is saved or either record is deactivated.
                                                        if (response == null)
                                                        {
                                                            throw new InvalidPluginExecutionException("request null");
                                                        }
                                                        if (response.ResponseCode != "1")
                                                        {
                                                            _tracingService.Trace("ResponseCode :" + response.ResponseCode);
                                                            _tracingService.Trace("TransactionID :" + response.TransactionID);
                                                            _tracingService.Trace("Approved :" + response.Approved);
                                                            _tracingService.Trace("Amount :" + response.Amount);
                                                            throw new InvalidPluginExecutionException(response.Message);
                                                        }
                                                        entity.Attributes.Remove("mtccc_name");
                                                        entity.Attributes.Add("mtccc_name", response.TransactionID);
                                                        _service.Update(entity);
                                                        DeactivateRefund("mtccc_refund", context.PrimaryEntityId, _service);
                                                        DeactivateTransaction("mtccc_creditcardtransaction", tran.Id, _service);
                                                    }

                                                }
                                            }
                                            // This test runs even after the first branch has
                                            // finished. Because one option value cannot equal both
                                            // constants, at most one gateway is ever called.
                                            if (((OptionSetValue)ePayGateway.Attributes["mtccc_paymentgateway"]).Value == 621260001)
                                            {

                                                if (ePayGateway != null && ePayGateway.Contains("mtccc_username") &&
                                                    ePayGateway.Contains("mtccc_password") && ePayGateway.Contains("mtccc_signature"))
                                                {
                                                    var paypalGateway = new PaypalGatewayConnection();

                                                    // Connection type true maps to Live; false or absent
                                                    // maps to Test. RefundType is "Full" and no amount
                                                    // is set, so this branch never reads
                                                    // mtccc_refundamount.
                                                    var gatewayRequest = new PayPalGatewayRequest
                                                    {
                                                        ServerType = ePayGateway.Contains("mtccc_connectiontype") ? (Convert.ToBoolean(ePayGateway.Attributes["mtccc_connectiontype"]) == true ? ConnectionMode.Live : ConnectionMode.Test) : ConnectionMode.Test,
                                                        UserName = ePayGateway.Attributes["mtccc_username"].ToString(),
                                                        Pwd = ePayGateway.Attributes["mtccc_password"].ToString(),
                                                        Signature = ePayGateway.Attributes["mtccc_signature"].ToString(),
                                                        Version = "94",
                                                        Method = "RefundTransaction",
                                                        RefundType = "Full"
                                                    };
                                                    if (tran.Attributes.Contains("mtccc_transactionid"))
                                                    {
                                                        gatewayRequest.TransactionID = tran.Attributes["mtccc_transactionid"].ToString();

                                                    }


                                                    if (entity.Attributes.Contains("mtccc_description"))
                                                    {
                                                        _ = entity.Attributes["mtccc_description"].ToString();
                                                    }


                                                    try
                                                    {

                                                        // With no transaction ID on the original
                                                        // transaction, the request is rejected before
                                                        // anything is sent.
                                                        if (gatewayRequest.TransactionID == null || gatewayRequest.TransactionID == string.Empty || gatewayRequest.TransactionID == "")
                                                        {
                                                            throw new InvalidPluginExecutionException("Transaction ID must not be zero");
                                                        }
                                                        // A false return from ProcessRequest is treated as a
                                                        // failed call, and Response is not read.
                                                        if (!paypalGateway.ProcessRequest(gatewayRequest))
                                                        {
                                                            throw new InvalidPluginExecutionException("request null");
                                                        }
                                                        var gatewayResponse = paypalGateway.Response;
                                                        if (gatewayResponse != null)
                                                        {
                                                            // Both success acknowledgements count as accepted:
                                                            // the refund record is renamed to the gateway's
                                                            // transaction ID and then deactivated.
                                                            if (gatewayResponse.ACK == "Success" || gatewayResponse.ACK == "Success with Warning")
                                                            {
                                                                entity.Attributes.Remove("mtccc_name");
                                                                entity.Attributes.Add("mtccc_name", gatewayResponse.TransactionID);
                                                                _service.Update(entity);
                                                                DeactivateRefund("mtccc_refund", context.PrimaryEntityId, _service);
                                                            }
                                                            else if (gatewayResponse.ACK == "Failure" || gatewayResponse.ACK == "Failure with Warning")
                                                            {
                                                                throw new InvalidPluginExecutionException(gatewayResponse.Message.ToString());
                                                            }
                                                            // This runs for any non-null response that did not
                                                            // throw. An acknowledgement outside the four strings
                                                            // tested above leaves the refund active and unnamed
                                                            // but still closes the transaction.
                                                            DeactivateTransaction(tran.LogicalName, tran.Id, _service);
                                                        }
                                                    }
                                                    catch (System.Web.Services.Protocols.SoapException ex)
                                                    {
                                                        // Each catch rebuilds the exception from its message
                                                        // alone, so the inner exception and its stack trace
                                                        // are not carried forward; the outer catches do the
                                                        // same again.
                                                        throw new InvalidPluginExecutionException(ex.Message);
                                                    }
                                                    catch (InvalidPluginExecutionException exa)
                                                    {
                                                        throw new InvalidPluginExecutionException(exa.Message);


                                                    }
                                                    catch (Exception ext1)
                                                    {
                                                        throw new InvalidPluginExecutionException(ext1.Message);
                                                    }

                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }

                }
                catch (InvalidPluginExecutionException ex)
                {
                    // InvalidPluginExecutionException is the type the platform shows to the user
                    // as the operation's error message, so every failure is funneled into it here.
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
            }
        }
        /// <summary>
        /// Only the first record named LANTEBEXCreditCardProcessing is checked. Its
        /// lantebex_isvalid must be present and true.
        /// </summary>
        private bool LicensingKeyValidate(IOrganizationService _service)
        {
            bool isValidate;
            // ColumnSet(true) returns all columns, though only lantebex_isvalid is read. The query
            // has no ordering, so when several records share the name, the platform's return order
            // decides which one counts as first.
            var query = new QueryExpression()
            {
                EntityName = "lantebex_licensing",
                ColumnSet = new ColumnSet(true),
                Criteria =
                {
                    Conditions =
                    {
                        new ConditionExpression("lantebex_name", ConditionOperator.Equal, "LANTEBEXCreditCardProcessing")
                    }
                }
            };

            var request = new RetrieveMultipleRequest { Query = query };
            var response = (RetrieveMultipleResponse)_service.Execute(request);
            // Zero matching records make the check fail, so Execute stops quietly.
            if (response == null || response.EntityCollection.Entities.Count <= 0)
                isValidate = false;
            else
                isValidate = response.EntityCollection.Entities[0].Contains("lantebex_isvalid") && (bool)response.EntityCollection.Entities[0].Attributes["lantebex_isvalid"];
            return isValidate;
        }
    }
}
