/*
 * Runs as a Dynamics CRM plugin when a card record is created. After a license check it reloads
 * the record, loads the gateway configuration record it links to, and branches on that record's
 * gateway option value. The branch that uses the AuthorizeNet library builds a billing address and
 * a customer description, then creates a customer profile and adds the card. It writes an
 * encrypted '$'-joined token, the card number as returned by the gateway, and a status message
 * back to the record. The other branch encrypts the card number and expiry into a '$'-joined
 * token, masks the card field and rejects expired cards. Each branch saves with a single
 * service.Update of the reloaded entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Web;
using System.Text.RegularExpressions;
using AuthorizeNet;

namespace CreditCardProcessing_Plugin
{
    /// <summary>
    /// Holds no fields; every value lives in locals of Execute, so nothing carries over from one
    /// execution to the next.
    /// </summary>
    public class CreditCardValidate : IPlugin
    {


        /// <summary>
        /// Returns without any effect unless the depth, the message name, the gateway lookup and
        /// the gateway option all lead into a branch. Every rejection reaches the caller as a
        /// thrown exception, and the record is then left unsaved.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the user who triggered the event, so every retrieve and update
            // below runs with that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);


            // Depth counts nested plugin executions, so a chain started by another plugin's
            // updates is cut off here. Anything deeper than 2 skips all work without an error.
            if (context.Depth <= 2)
            {
                // The license check runs before any record is read, so an invalid or missing
                // license blocks every create, including creates that have no gateway.
                if (!LicensingKeyValidate(service))
                {
                    throw new InvalidPluginExecutionException("Not a valid license key , please contact LANTEBEX.");
                }

                // Reads the saved record rather than the context target, so only the columns
                // listed here are visible below. Fields with no value are absent from Attributes,
                // which is why each read is guarded by Contains.
                Entity entity = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet("ownerid", "mtccc_paymentgateway", "mtccc_billtofirstname", "mtccc_lastname", "mtccc_contact", "mtccc_account", "mtccc_bill_to_email", "mtccc_name", "mtccc_cardcode", "mtccc_expmonth", "mtccc_expyear", "mtccc_address1_line1", "mtccc_address1_line2", "mtccc_address1_line3", "mtccc_bill_to_city", "mtccc_billtostate", "mtccc_bill_to_country", "mtccc_bill_to_zip", "mtccc_bill_to_phone", "mtccc_encryptedtoken", "mtccc_creditcardstatus", "mtccc_creditcardencrypt"));
                // A record without an owner yields Guid.Empty, which matters for the
                // exception-user comparison below.
                var ownerID = entity.Attributes.Contains("ownerid") ? entity.GetAttributeValue<EntityReference>("ownerid").Id : Guid.Empty;
                // Only the Create message does any work; ToLower makes the comparison
                // case-insensitive.
                if (context.MessageName.ToLower() == "create")
                {
                    if (entity != null && entity.Contains("mtccc_paymentgateway"))
                    {
                        try
                        {
                            // These locals are shared by both gateway branches; each branch fills
                            // only the ones it uses.
                            String encryptedToken = "", apiLoginID = "", apiTransactionKey = "", email = "", cardNumber = "", accountName = "", paymentProfileAsString = "";
                            int month = 0, year = 0;
                            AuthorizeNet.Address billingAddress = new AuthorizeNet.Address();
                            string lastFourDigits = string.Empty;
                            // The Contains check above guarantees the lookup is present, but it
                            // may still point to a record the retrieve below cannot find, in which
                            // case Retrieve throws.
                            Guid _gateway = entity.GetAttributeValue<EntityReference>("mtccc_paymentgateway").Id;
                            if (_gateway != Guid.Empty)
                            {
                                // Loads the configuration record the lookup points to:
                                // credentials, the live or default switch, the gateway option and
                                // an exception user.
                                var entity_Gateway = service.Retrieve("mtccc_authorization", _gateway, new ColumnSet("mtccc_exceptionuser", "mtccc_apitransactionkey", "mtccc_connectiontype", "mtccc_paymentgateway", "mtccc_username", "mtccc_password", "mtccc_signature", "mtccc_apilogin"));
                                if (entity_Gateway != null)
                                {
                                    // The record owner must differ from the gateway's exception
                                    // user. When the gateway has no exception user, the owner is
                                    // compared with Guid.Empty, so that case throws only for a
                                    // record without an owner.
                                    if (ownerID == (entity_Gateway.Attributes.Contains("mtccc_exceptionuser") ? entity_Gateway.GetAttributeValue<EntityReference>("mtccc_exceptionuser").Id : Guid.Empty))
                                    {
                                        throw new InvalidPluginExecutionException("Unauthorized access");
                                    }
                                    // Option value 621260000 selects the branch that uses the
                                    // AuthorizeNet customer gateway. The cast assumes the
                                    // attribute holds an OptionSetValue.
                                    if (entity_Gateway.Contains("mtccc_paymentgateway") && ((OptionSetValue)entity_Gateway.Attributes["mtccc_paymentgateway"]).Value == 621260000)
                                    {
                                        // Both the API login and the transaction key must be
                                        // present before any network call; a missing one aborts
                                        // the create.
                                        if (!entity_Gateway.Contains("mtccc_apilogin") || !entity_Gateway.Contains("mtccc_apitransactionkey"))
                                        {
                                            throw new InvalidPluginExecutionException("Enter Valid API Credentials");
                                        }
                                        string accountAsString = "";
                                        apiLoginID = entity_Gateway.Attributes["mtccc_apilogin"].ToString();
                                        apiTransactionKey = entity_Gateway.Attributes["mtccc_apitransactionkey"].ToString();

                                        // Live mode is used only when the connection-type field is
                                        // present and converts to true. Otherwise the library's
                                        // default constructor mode applies.
                                        AuthorizeNet.CustomerGateway gateway = (!entity_Gateway.Contains("mtccc_connectiontype") || !Convert.ToBoolean(entity_Gateway.Attributes["mtccc_connectiontype"])) ? new AuthorizeNet.CustomerGateway(apiLoginID, apiTransactionKey) : new AuthorizeNet.CustomerGateway(apiLoginID, apiTransactionKey, AuthorizeNet.ServiceMode.Live);


                                        #region BillingAddress

                                        // accountName builds the customer description sent to
                                        // CreateCustomer: first name, a space, last name, a space,
                                        // then the last four card digits. For example, first name
                                        // 'A', last name 'B' and a card ending 1111 give 'A B
                                        // 1111'.
                                        if (entity.Contains("mtccc_billtofirstname"))
                                        {
                                            StringBuilder sb = new StringBuilder();
                                            sb.Append(entity.Attributes["mtccc_billtofirstname"].ToString());
                                            sb.Append(" ");
                                            accountName = sb.ToString();
                                            billingAddress.First = entity.Attributes["mtccc_billtofirstname"].ToString();
                                        }
                                        if (entity.Contains("mtccc_lastname"))
                                        {
                                            StringBuilder sb = new StringBuilder();
                                            sb.Append(accountName);
                                            sb.Append(entity.Attributes["mtccc_lastname"].ToString());
                                            sb.Append(" ");
                                            accountName = sb.ToString();
                                            billingAddress.Last = entity.Attributes["mtccc_lastname"].ToString();
                                        }
                                        // The company comes from the contact's parent customer
                                        // when a contact is linked, otherwise from the account
                                        // lookup. A linked contact takes precedence even when it
                                        // has no parent, which leaves Company empty.
                                        if (entity.Contains("mtccc_contact"))
                                        {
                                            Guid _contactID = entity.GetAttributeValue<EntityReference>("mtccc_contact").Id;
                                            string[] _item = new[]{
                                            "parentcustomerid",
                                            "contactid"
                                        };
                                            Entity _contact = service.Retrieve("contact", _contactID, new ColumnSet(_item));
                                            if (_contact != null && _contact.Contains("parentcustomerid"))
                                            {
                                                accountAsString = _contact.GetAttributeValue<EntityReference>("parentcustomerid").Name;
                                            }
                                        }
                                        else if (entity.Contains("mtccc_account"))
                                        {
                                            accountAsString = entity.GetAttributeValue<EntityReference>("mtccc_account").Name;
                                        }
                                        // Company is always assigned, possibly as an empty string.
                                        billingAddress.Company = accountAsString;

                                        if (entity.Contains("mtccc_bill_to_email"))
                                        {
                                            email = entity.Attributes["mtccc_bill_to_email"].ToString();
                                        }
                                        if (entity.Contains("mtccc_name"))
                                        {
                                            StringBuilder sb = new StringBuilder();
                                            // Trims the number, then strips separators. In the
                                            // pattern, ' -/' is a character range from space to
                                            // slash, so besides space, hyphen, dot and slash it
                                            // also removes characters such as '!', '$', comma and
                                            // parentheses. Digits are kept, so '4111-1111
                                            // 1111.1111' becomes '4111111111111111'.
                                            cardNumber = entity.Attributes["mtccc_name"].ToString().Trim();
                                            cardNumber = System.Text.RegularExpressions.Regex.Replace(cardNumber, "[ -/._#]", "");

                                            // The full cleaned number is encrypted into its own
                                            // field before any gateway call, replacing any value
                                            // the field already held.
                                            String enstr = StringCipher.Encrypt(cardNumber, "YOUR_PASSPHRASE");
                                            entity.Attributes.Remove("mtccc_creditcardencrypt");
                                            entity.Attributes.Add("mtccc_creditcardencrypt", enstr);


                                            // Keeps the last four characters; for a 16-character
                                            // number Remove deletes the first 12. A cleaned number
                                            // shorter than four characters makes Remove throw, and
                                            // the outer catch rethrows that error.
                                            lastFourDigits = cardNumber.Remove(0, cardNumber.Length - 4);
                                            sb.Append(accountName);
                                            sb.Append(lastFourDigits);
                                            accountName = sb.ToString();

                                        }
                                        String cardCode = "";
                                        if (entity.Contains("mtccc_cardcode"))
                                        {
                                            cardCode = entity.Attributes["mtccc_cardcode"].ToString();
                                        }
                                        // Month and year are parsed from their string form, so a
                                        // non-numeric value throws FormatException. When a field
                                        // is absent it stays 0 and is passed to AddCreditCard
                                        // unchanged.
                                        if (entity.Contains("mtccc_expmonth"))
                                        {
                                            month = Convert.ToInt32(entity.Attributes["mtccc_expmonth"].ToString());
                                        }
                                        if (entity.Contains("mtccc_expyear"))
                                        {
                                            year = Convert.ToInt32(entity.Attributes["mtccc_expyear"].ToString());
                                        }

                                        // Each present address line is appended with a trailing
                                        // comma. For example, lines '1 Main St' and 'Suite 2' give
                                        // '1 Main St,Suite 2,' and the final comma is kept.
                                        String address = "";
                                        if (entity.Contains("mtccc_address1_line1"))
                                        {
                                            StringBuilder sbaddress = new System.Text.StringBuilder();
                                            sbaddress.Append(address);
                                            sbaddress.Append(entity.Attributes["mtccc_address1_line1"].ToString());
                                            sbaddress.Append(",");
                                            address = sbaddress.ToString();
                                        }
                                        if (entity.Contains("mtccc_address1_line2"))
                                        {
                                            StringBuilder sbaddress = new System.Text.StringBuilder();
                                            sbaddress.Append(address);
                                            sbaddress.Append(entity.Attributes["mtccc_address1_line2"].ToString());
                                            sbaddress.Append(",");
                                            address = sbaddress.ToString();
                                        }
                                        if (entity.Contains("mtccc_address1_line3"))
                                        {
                                            StringBuilder sbaddress = new System.Text.StringBuilder();
                                            sbaddress.Append(address);
                                            sbaddress.Append(entity.Attributes["mtccc_address1_line3"].ToString());
                                            sbaddress.Append(",");
                                            address = sbaddress.ToString();
                                        }
                                        // Street stays unset unless the joined lines contain
                                        // non-blank text.
                                        if (!address.Trim().Equals("") && address.Trim() != null)
                                        {
                                            billingAddress.Street = address;
                                        }
                                        if (entity.Contains("mtccc_bill_to_city"))
                                        {
                                            billingAddress.City = entity.Attributes["mtccc_bill_to_city"].ToString();
                                        }
                                        if (entity.Contains("mtccc_billtostate"))
                                        {
                                            billingAddress.State = entity.Attributes["mtccc_billtostate"].ToString();
                                        }
                                        if (entity.Contains("mtccc_bill_to_country"))
                                        {
                                            billingAddress.Country = entity.Attributes["mtccc_bill_to_country"].ToString();
                                        }
                                        if (entity.Contains("mtccc_bill_to_zip"))
                                        {
                                            billingAddress.Zip = entity.Attributes["mtccc_bill_to_zip"].ToString();
                                        }
                                        if (entity.Contains("mtccc_bill_to_phone"))
                                        {
                                            billingAddress.Phone = entity.Attributes["mtccc_bill_to_phone"].ToString();
                                        }
                                        #endregion
                                        // Creates the customer profile from the email and the
                                        // composed description; either may be empty when the
                                        // record lacks those fields.
                                        AuthorizeNet.Customer _cus = gateway.CreateCustomer(email, accountName);
                                        if (_cus != null && _cus.ProfileID != null)
                                        {
                                            // Copying ProfileID into ID lets UpdateCustomer
                                            // address the profile just created and attach the
                                            // billing address to it.
                                            _cus.ID = _cus.ProfileID;
                                            _cus.BillingAddress = billingAddress;
                                            gateway.UpdateCustomer(_cus);

                                            // Adds the card to the profile with the cleaned
                                            // number, expiry and card code. When the returned
                                            // payment profile string is null or empty, the token,
                                            // card number and status fields are not set.
                                            paymentProfileAsString = gateway.AddCreditCard(_cus.ProfileID, cardNumber, month, year, cardCode, billingAddress);

                                            if (paymentProfileAsString != null && paymentProfileAsString != "")
                                            {
                                                StringBuilder sb = new System.Text.StringBuilder();
                                                // The token layout is the Base64 of the encrypted
                                                // profile id, then '$', then the Base64 of the
                                                // encrypted payment profile id. Base64 never
                                                // contains '$', so splitting on it recovers both
                                                // parts.
                                                encryptedToken = StringCipher.Encrypt(_cus.ProfileID.Trim(), "YOUR_PASSPHRASE");
                                                sb.Append(encryptedToken);
                                                sb.Append("$");
                                                encryptedToken = sb.ToString();

                                                sb = new StringBuilder();
                                                sb.Append(encryptedToken);
                                                sb.Append(StringCipher.Encrypt(paymentProfileAsString.Trim(), "YOUR_PASSPHRASE"));
                                                encryptedToken = sb.ToString();

                                                // Re-reads the customer so the record stores the
                                                // card number as the gateway returns it for the
                                                // first payment profile, not the cleaned input. This
                                                // assumes at least one payment profile exists.
                                                AuthorizeNet.Customer cusUpdate = gateway.GetCustomer(_cus.ProfileID);
                                                if (entity.Contains("mtccc_encryptedtoken"))
                                                {
                                                    // An attribute that is present is overwritten and a
                                                    // missing one is added; the same pattern is used for
                                                    // every field written below.
                                                    entity.Attributes["mtccc_encryptedtoken"] = encryptedToken.Trim();
                                                }
                                                else
                                                {
                                                    entity.Attributes.Add("mtccc_encryptedtoken", encryptedToken.Trim());
                                                }
                                                if (entity.Contains("mtccc_name"))
                                                {
                                                    entity.Attributes["mtccc_name"] = cusUpdate.PaymentProfiles[0].CardNumber.ToString();
                                                }
                                                else
                                                {
                                                    entity.Attributes.Add("mtccc_name", cusUpdate.PaymentProfiles[0].CardNumber.ToString());
                                                }
                                                // The status text is the billing first name followed
                                                // by a fixed message. With no first name,
                                                // GetAttributeValue returns null and the text begins
                                                // with the space.
                                                sb = new System.Text.StringBuilder();
                                                sb.Append(entity.GetAttributeValue<string>("mtccc_billtofirstname"));
                                                sb.Append(" Card saved with Authorize.Net successfully");
                                                if (entity.Contains("mtccc_creditcardstatus"))
                                                {
                                                    entity.Attributes["mtccc_creditcardstatus"] = sb.ToString();
                                                }
                                                else
                                                {
                                                    entity.Attributes.Add("mtccc_creditcardstatus", sb.ToString());
                                                }
                                            }

                                        }
                                        // Runs whether or not a profile was created, so the
                                        // encrypted card field is saved even when CreateCustomer
                                        // returned no profile. The update also writes back every
                                        // other reloaded column unchanged.
                                        service.Update(entity);
                                    }
                                    else if (entity_Gateway.Contains("mtccc_paymentgateway") && ((OptionSetValue)entity_Gateway.Attributes["mtccc_paymentgateway"]).Value == 621260001)
                                    {
                                        // Option value 621260001 requires a username, password and
                                        // signature on the gateway record. None of them is used
                                        // afterwards, and if any is missing the create finishes
                                        // without changes.
                                        if (entity_Gateway.Contains("mtccc_username") && entity_Gateway.Contains("mtccc_password") && entity_Gateway.Contains("mtccc_signature"))
                                        {
                                            if (entity.Contains("mtccc_name"))
                                            {
                                                // The card number is cleaned with the same pattern
                                                // as the other branch. It is encrypted as the first
                                                // token part, and the card field itself is
                                                // overwritten with 'XXXX' plus the last four digits.
                                                String token = entity.Attributes["mtccc_name"].ToString().Trim();

                                                token = System.Text.RegularExpressions.Regex.Replace(token, "[ -/._#]", "");
                                                encryptedToken = StringCipher.Encrypt(token, "YOUR_PASSPHRASE");
                                                lastFourDigits = token.Remove(0, token.Length - 4);
                                                StringBuilder sb = new StringBuilder();
                                                sb.Append("XXXX");
                                                sb.Append(lastFourDigits);
                                                entity.Attributes["mtccc_name"] = sb.ToString();
                                                sb = new StringBuilder();
                                                sb.Append(accountName);
                                                sb.Append(lastFourDigits);
                                                accountName = sb.ToString();
                                            }
                                            if (entity.Contains("mtccc_expmonth"))
                                            {
                                                month = Convert.ToInt32(entity.Attributes["mtccc_expmonth"].ToString());
                                                // The token grows by '$' plus the encrypted month,
                                                // then '$' plus the encrypted year, giving
                                                // E(card)$E(month)$E(year). A missing month drops
                                                // that part and its separator, which moves the year
                                                // into second place.
                                                StringBuilder sb = new StringBuilder();
                                                sb.Append(encryptedToken);
                                                sb.Append("$");
                                                encryptedToken = sb.ToString();
                                                sb = new StringBuilder();
                                                sb.Append(encryptedToken);
                                                sb.Append(StringCipher.Encrypt(entity.Attributes["mtccc_expmonth"].ToString(), "YOUR_PASSPHRASE"));
                                                encryptedToken = sb.ToString();

                                            }
                                            if (entity.Contains("mtccc_expyear"))
                                            {
                                                // The year is converted from the attribute object
                                                // directly, while the month above goes through
                                                // ToString first.
                                                year = Convert.ToInt32(entity.Attributes["mtccc_expyear"]);
                                                StringBuilder sb = new StringBuilder();
                                                sb.Append(encryptedToken);
                                                sb.Append("$");
                                                encryptedToken = sb.ToString();
                                                sb = new StringBuilder();
                                                sb.Append(encryptedToken);
                                                sb.Append(StringCipher.Encrypt(entity.Attributes["mtccc_expyear"].ToString(), "YOUR_PASSPHRASE"));
                                                encryptedToken = sb.ToString();

                                                // The token, status and save all sit inside the
                                                // expiry-year block, so without a year nothing in
                                                // this branch is stored, not even the masked card
                                                // number.
                                                if (entity.Contains("mtccc_encryptedtoken"))
                                                {
                                                    entity.Attributes["mtccc_encryptedtoken"] = encryptedToken.Trim();
                                                }
                                                else
                                                {
                                                    entity.Attributes.Add("mtccc_encryptedtoken", encryptedToken.Trim());
                                                }
                                                sb = new System.Text.StringBuilder();
                                                sb.Append(entity.GetAttributeValue<string>("mtccc_billtofirstname"));
                                                sb.Append(" Card saved with PayPal successfull");
                                                if (entity.Contains("mtccc_creditcardstatus"))
                                                {
                                                    entity.Attributes["mtccc_creditcardstatus"] = sb.ToString();
                                                }
                                                else
                                                {
                                                    entity.Attributes.Add("mtccc_creditcardstatus", sb.ToString());
                                                }

                                                // Builds a month-day-year string such as '7-1-2030',
                                                // which the invariant culture parses as 1 July 2030.
                                                // Moving to the first of the next month and back one
                                                // day gives 31 July 2030.
                                                sb = new System.Text.StringBuilder();
                                                sb.Append(month.ToString());
                                                sb.Append("-1-");
                                                sb.Append(year.ToString());
                                                DateTime expiryDate = DateTime.Parse(sb.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                                                var startingDate = new DateTime(expiryDate.Year, expiryDate.Month, 1);
                                                startingDate = startingDate.AddMonths(1);
                                                var lastDate = startingDate.AddDays(-1);
                                                // lastDate is midnight at the start of the card's
                                                // last day, so a card is already rejected during
                                                // that day. The throw comes after the attributes are
                                                // set but before Update, so nothing is saved. A
                                                // missing month leaves 0, and Parse throws on it.
                                                if (lastDate <= DateTime.Now)
                                                {
                                                    throw new InvalidPluginExecutionException("The credit card expiration date is expired.");
                                                }
                                                service.Update(entity);

                                            }

                                        }
                                    }

                                }
                            }
                        }
                        catch (InvalidPluginExecutionException cv_CreditCardValidate)
                        {
                            // A plugin exception is rethrown as the same type with the same
                            // message, so the platform still reports the message text.
                            throw new InvalidPluginExecutionException(cv_CreditCardValidate.Message);
                        }
                        catch (Exception cv_CreditCardValidate)
                        {
                            // Any other error, such as a gateway or parsing failure, is rethrown
                            // as a plain Exception carrying only the original message.
                            throw new Exception(cv_CreditCardValidate.Message.ToString());
                        }
                    }
                }

            }
        }

        //Gateway auth credentials
        public Entity GetAPILogin(int gateWay, IOrganizationService _service)
        {

            // Returns the first active (statecode 0) configuration record whose gateway option
            // equals gateWay, or null when none matches. The query sets no order, so with several
            // matches the service decides which one comes first.
            QueryExpression query = new QueryExpression("mtccc_authorization");
            string[] FullColumns = new[] { "mtccc_apilogin", "mtccc_apitransactionkey", "mtccc_paymentgateway", "mtccc_connectiontype", "mtccc_username", "mtccc_password", "mtccc_signature" };
            query.ColumnSet = new ColumnSet(FullColumns);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, new object[] { 0 });
            query.Criteria.AddCondition("mtccc_paymentgateway", ConditionOperator.Equal, new object[] { gateWay });
            EntityCollection entities = _service.RetrieveMultiple(query);
            if (entities != null && entities.Entities.Count > 0)
            {
                return entities.Entities[0];
            }
            else
                return null;

        }
        /// <summary>
        /// Looks up the licensing record by a fixed product name and returns true only when the
        /// first match has its valid flag set to true. No match, or a match without the flag,
        /// returns false.
        /// </summary>
        private bool LicensingKeyValidate(IOrganizationService _service)
        {
            QueryExpression _query = new QueryExpression();
            _query.EntityName = "lantebex_licensing";
            _query.ColumnSet = new ColumnSet(true);
            _query.Criteria.AddCondition("lantebex_name", ConditionOperator.Equal, "LANTEBEXCreditCardProcessing");
            RetrieveMultipleRequest retrieveMultipleRequest = new RetrieveMultipleRequest();
            retrieveMultipleRequest.Query = _query;
            // Issuing RetrieveMultipleRequest through Execute has the same effect as
            // RetrieveMultiple; with several matching records only the first returned is checked.
            RetrieveMultipleResponse retrieveMultipleResponse = (RetrieveMultipleResponse)_service.Execute(retrieveMultipleRequest);
            if (retrieveMultipleResponse != null && retrieveMultipleResponse.EntityCollection.Entities.Count > 0)
            {
                return (retrieveMultipleResponse.EntityCollection.Entities[0].Contains("lantebex_isvalid") && ((bool)retrieveMultipleResponse.EntityCollection.Entities[0].Attributes["lantebex_isvalid"])) ? true : false;
            }
            else
            {
                return false;
            }
        }


    }
}
