/*
 * Pushes the edited values of a recurring billing record to an existing Authorize.Net subscription
 * when the record is updated. Execute first calls LicensingKeyValidate. It then follows a chain of
 * lookups: the billing record, its linked credit card, and the card's gateway authorization
 * record, each retrieved by an id read from the one before. From these it builds a schedule, a
 * bill-to address and a decrypted card number into an ARB subscription. It hands that
 * subscription, with the gateway credentials and Live or Test mode, to UpdateSubscription.Run. A
 * failed license, access or gateway check throws InvalidPluginExecutionException, which aborts the
 * plugin with that message.
 */
using System;
using System.Linq;
using AuthorizeNet.Api;
using AuthorizeNet.Api.Controllers.Bases;
using Newtonsoft.Json.Linq;
using AuthorizeNet.Api.Contracts.V1;
using AuthorizeNet.Api.Controllers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using Microsoft.Xrm.Sdk.Query;
using net.authorize.sample;
using System.Web;

namespace CreditCardProcessing_Plugin
{
    /// <summary>
    /// Holds no fields, so every call to Execute works only on locals and on services taken from
    /// the provider, and nothing carries over between records.
    /// </summary>
    public class UpdateRecurringBilling : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Stays null until the gateway is called, and is tested only after
            // UpdateSubscription.Run returns.
            ARBUpdateSubscriptionResponse response = null;
            Entity recurringBillingEntity = null;
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls made through this service run as the user who triggered the message, so the
            // retrieves below are limited to records that user can read.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Depth above 1 means another plugin or workflow operation in the same pipeline
            // started this call. Returning here keeps nested updates from sending the subscription
            // to the gateway a second time.
            if (context.Depth > 1)
            {
                return;
            }
            // The license check runs before any record is read, so an unlicensed organization
            // fails on every registered message, not only on updates.
            if (!LicensingKeyValidate(service))
            {
                throw new InvalidPluginExecutionException("Not a valid license key , please contact Fabrikam.");
            }
            string crmApiLogin = string.Empty;
            string crmApiTransactionKey = string.Empty;
            decimal paymentAmount = 0m;
            Guid recBillEntCreditCardId = Guid.Empty;
            Guid recBillEntOwnerId = Guid.Empty;

            // The Target only starts the work. The full record is retrieved by PrimaryEntityId
            // because an update's Target holds just the changed columns, and the gateway call
            // needs schedule, address and amount together.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                recurringBillingEntity = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet("mtccc_name","mtccc_subcriptionstartdate",
                    "mtccc_subscriptiontype", "mtccc_subscriptioninterval", "mtccc_subcriptionname", "mtccc_subcriptionid", "mtccc_subscriptionbillingcycles",
                    "mtccc_customeremail", "mtccc_customerid", "mtccc_creditcarddetails", "mtccc_paymentamount", "mtccc_trailoccurences",
                    "mtccc_trailperiod", "mtccc_trailamount", "ownerid", "mtccc_address_line1", "mtccc_address_line2", "mtccc_address_line3",
                    "mtccc_bill_to_city", "mtccc_bill_to_stateorprovince", "mtccc_bill_to_zipcode", "mtccc_bill_to_country", "statecode", "statuscode","mtccc_totaloccurrences"));
                tracingService.Trace("recurring billing entity" + recurringBillingEntity);

                // Guid.Empty stands for "no card linked". The card is then not retrieved, and
                // nothing is sent.
                recBillEntCreditCardId = recurringBillingEntity.Contains("mtccc_creditcarddetails") && recurringBillingEntity.GetAttributeValue<EntityReference>("mtccc_creditcarddetails") != null ? recurringBillingEntity.GetAttributeValue<EntityReference>("mtccc_creditcarddetails").Id : Guid.Empty;
                tracingService.Trace("recBillEntCreditCardId" + recBillEntCreditCardId);
                // Unlike the card lookup, this reads the reference without a null test. The owner
                // id is later compared with the gateway's exception user.
                recBillEntOwnerId = recurringBillingEntity.Attributes.Contains("ownerid") ? recurringBillingEntity.GetAttributeValue<EntityReference>("ownerid").Id : Guid.Empty;
                tracingService.Trace("Ownerid" + recBillEntOwnerId);

                //Get CreditCard
                Entity creditcard = recBillEntCreditCardId == Guid.Empty ? null : service.Retrieve("mtccc_creditcard", recBillEntCreditCardId, new ColumnSet("mtccc_paymentgateway", "mtccc_encryptedtoken", "mtccc_name",
                    "mtccc_type", "mtccc_address1_line1", "mtccc_address1_line2", "mtccc_address1_line3", "mtccc_bill_to_city", "mtccc_billtostate",
                    "mtccc_bill_to_country", "mtccc_bill_to_zip", "mtccc_billtofirstname", "mtccc_lastname", "mtccc_bill_to_email", "mtccc_cardcode",
                    "mtccc_expmonth", "mtccc_expyear", "mtccc_creditcardencrypt", "mtccc_account","mtccc_contact"));
                // The card is retrieved only when a reference was found above. Otherwise
                // creditcard is null, the block below is skipped, and the save goes ahead with
                // nothing sent.
                tracingService.Trace("credit card entity" + creditcard);
                if (recurringBillingEntity != null && creditcard != null)
                {
                    if (creditcard != null && creditcard.Contains("mtccc_paymentgateway"))
                    {
                        Guid gatewayId = Guid.Empty;

                        if (creditcard.Contains("mtccc_paymentgateway"))
                        {
                            // A card with no gateway reference leaves this id empty, which skips
                            // the whole update without an error.
                            gatewayId = creditcard.GetAttributeValue<EntityReference>("mtccc_paymentgateway").Id;
                        }

                        if (gatewayId != Guid.Empty)
                        {
                           // Get Payment Gateway (Authorization config)
                            Entity authEntity = service.Retrieve("mtccc_authorization", gatewayId, new ColumnSet("mtccc_exceptionuser", "mtccc_paymentgateway", "mtccc_connectiontype",
                                "mtccc_apitransactionkey", "mtccc_username", "mtccc_password", "mtccc_signature", "mtccc_apilogin"));
                            tracingService.Trace("Authorization entity" + authEntity);
                            if (authEntity != null)
                            {
                                ConnectionMode authMode;
                                // The connection type decides which endpoint
                                // UpdateSubscription.Run uses, so a wrong flag sends real charges
                                // to the test gateway or test data to the live one.
                                if (authEntity.Contains("mtccc_connectiontype"))
                                {
                                    // A true connection type means Live; false or missing means
                                    // Test.
                                    authMode = Convert.ToBoolean(authEntity.Attributes["mtccc_connectiontype"]) == true ? ConnectionMode.Live : ConnectionMode.Test;
                                }
                                else
                                {
                                    authMode = ConnectionMode.Test;
                                }
                                tracingService.Trace("connection mode" + authMode);
                                // A billing record owned by the gateway's exception user is
                                // refused. If the auth record has no exception user and the
                                // billing record has no owner, both sides are Guid.Empty, so that
                                // case is refused too.
                                if (recBillEntOwnerId == (authEntity.Attributes.Contains("mtccc_exceptionuser") ? authEntity.GetAttributeValue<EntityReference>("mtccc_exceptionuser").Id : Guid.Empty))
                                {
                                    throw new InvalidPluginExecutionException("Unauthorized access.");
                                }

                                // An authorization record without its own gateway reference is
                                // refused, even when a login and key are set.
                                if (!authEntity.Contains("mtccc_paymentgateway"))
                                {
                                    throw new InvalidPluginExecutionException("Use Valid API Credentials");
                                }

                                // If either credential is missing, both stay empty strings and are
                                // still passed to the gateway call.
                                if (authEntity.Contains("mtccc_apilogin") && authEntity.Contains("mtccc_apitransactionkey"))
                                {
                                    crmApiLogin = authEntity.Attributes["mtccc_apilogin"].ToString();
                                    crmApiTransactionKey = authEntity.Attributes["mtccc_apitransactionkey"].ToString();
                                    tracingService.Trace("apiLogin   " + crmApiLogin);
                                }
                                // The comparison ignores case through ToLower. Only the update
                                // message reaches the gateway; other messages end here after
                                // passing the checks above.
                                if (context.MessageName.ToLower() == "update")
                                {
                                    tracingService.Trace("Update");
                                    // An empty payment amount stays 0, which the gateway refuses.
                                    paymentAmount = recurringBillingEntity.Contains("mtccc_paymentamount") ? recurringBillingEntity.GetAttributeValue<Money>("mtccc_paymentamount").Value : paymentAmount;
                                   
                                    var interval = new paymentScheduleTypeInterval();
                                    // Interval and subscription type are read with the indexer, so
                                    // a record missing either throws and the save is aborted. For
                                    // example, interval 3 with option value 2 gives a charge every
                                    // 3 months; any other option value gives days, so 3 means
                                    // every 3 days.
                                    interval.length = Convert.ToInt16(recurringBillingEntity["mtccc_subscriptioninterval"]);
                                    interval.unit = ((OptionSetValue)recurringBillingEntity["mtccc_subscriptiontype"]).Value == 2 ? ARBSubscriptionUnitEnum.months : ARBSubscriptionUnitEnum.days;

                                    // Start date and total occurrences are also read by indexer
                                    // and must be present, and Convert.ToInt16 throws on values
                                    // above 32767. Trial occurrences default to 0 when the field
                                    // is empty.
                                    paymentScheduleType schedule = new paymentScheduleType
                                    {
                                        interval = interval,
                                        startDate = Convert.ToDateTime(recurringBillingEntity["mtccc_subcriptionstartdate"]),
                                        totalOccurrences = Convert.ToInt16(recurringBillingEntity["mtccc_totaloccurrences"]),
                                        trialOccurrences = recurringBillingEntity.Contains("mtccc_trailoccurences") ? Convert.ToInt16(recurringBillingEntity["mtccc_trailoccurences"]) : Convert.ToInt16(0)
                                    };

                                    string customerFirstName = string.Empty;
                                  string  customerLastName = string.Empty;

                                    // The name comes from the card, while the address below comes
                                    // from the billing record. Editing the card's own address
                                    // fields therefore does not change what is sent.
                                    if (creditcard.Contains("mtccc_billtofirstname"))
                                    {
                                        customerFirstName = creditcard.GetAttributeValue<string>("mtccc_billtofirstname").ToString();
                                    }
                                    if (creditcard.Contains("mtccc_lastname"))
                                    {
                                        customerLastName = creditcard.GetAttributeValue<string>("mtccc_lastname").ToString();
                                    }
                                    
                                    string address1 = string.Empty;
                                    string address2 = string.Empty;
                                    string address3 = string.Empty;
                                    string addressCity = string.Empty;
                                    string addressState = string.Empty;
                                    string addressZip = string.Empty;
                                    string addressCountry = string.Empty;

                                    if(recurringBillingEntity.Contains("mtccc_address_line1"))
                                    {
                                        address1 = recurringBillingEntity["mtccc_address_line1"].ToString();
                                    }
                                    if (recurringBillingEntity.Contains("mtccc_address_line2"))
                                    {
                                        address2 = recurringBillingEntity["mtccc_address_line2"].ToString();
                                    }
                                    if (recurringBillingEntity.Contains("mtccc_address_line3"))
                                    {
                                        address3 = recurringBillingEntity["mtccc_address_line3"].ToString();
                                    }
                                    if (recurringBillingEntity.Contains("mtccc_bill_to_city"))
                                    {
                                        addressCity = recurringBillingEntity["mtccc_bill_to_city"].ToString();
                                    }
                                    if (recurringBillingEntity.Contains("mtccc_bill_to_stateorprovince"))
                                    {
                                        addressState = recurringBillingEntity["mtccc_bill_to_stateorprovince"].ToString();
                                    }
                                    if (recurringBillingEntity.Contains("mtccc_bill_to_zipcode"))
                                    {
                                        addressZip = recurringBillingEntity["mtccc_bill_to_zipcode"].ToString();
                                    }
                                    if (recurringBillingEntity.Contains("mtccc_bill_to_country"))
                                    {
                                        addressCountry = recurringBillingEntity["mtccc_bill_to_country"].ToString();
                                    }

                                    


                                    // The three address lines are joined with single spaces
                                    // whether filled or not. With "12 Main St" and lines two and
                                    // three empty, the result is "12 Main St" followed by two
                                    // spaces.
                                    nameAndAddressType billTo = new nameAndAddressType
                                    {
                                        firstName = customerFirstName,
                                        lastName = customerLastName,
                                        address = address1 + " " + address2 + " " + address3,
                                        city = addressCity,
                                        state = addressState,
                                        zip = addressZip,
                                        country = addressCountry
                                    };

                                    // The card number is stored encrypted on the card record and
                                    // is decrypted with StringCipher and the fixed passphrase
                                    // below. A card without this field throws here.
                                    string creditCardEncrypt = creditcard["mtccc_creditcardencrypt"].ToString();
                                    // The expiration date is built as the stored year, a hyphen,
                                    // then the stored month, with no padding added.
                                    var creditCard = new creditCardType
                                    {
                                        cardNumber = StringCipher.Decrypt(creditCardEncrypt, "YOUR_PASSPHRASE"),            // card number should be an appropriately formatted string
                                        expirationDate = creditcard["mtccc_expyear"].ToString() + "-" + creditcard["mtccc_expmonth"].ToString()          // expiration date should be an appropriately formatted string 
                                    };

                                    var paymentformat = new paymentType
                                    {
                                        Item = creditCard                                   // provide the payment information based on selected payment method
                                    };

                                    // When fields are missing on the record, the name falls back
                                    // to empty and the trial amount to zero, while amount takes
                                    // paymentAmount from above.
                                    ARBSubscriptionType subscriptionType = new ARBSubscriptionType
                                    {
                                        name = recurringBillingEntity.Contains("mtccc_subcriptionname") ? recurringBillingEntity.GetAttributeValue<string>("mtccc_subcriptionname").ToString() : string.Empty,
                                        amount = paymentAmount,                             // set recurring payment that has to be done
                                        trialAmount = recurringBillingEntity.Contains("mtccc_trailamount") ? recurringBillingEntity.GetAttributeValue<Money>("mtccc_trailamount").Value : 0,
                                        paymentSchedule = schedule,                         // reference the payment schedule object
                                        billTo = billTo,                                    // associate the bill to information with the transaction
                                        payment = paymentformat                             // associate the payment information with the transaction
                                    };

                                    // This id picks which existing gateway subscription receives
                                    // the update. When none is stored, an empty string is passed.
                                    var subscriptionId = recurringBillingEntity.Attributes.Contains("mtccc_subcriptionid") ? recurringBillingEntity.GetAttributeValue<string>("mtccc_subcriptionid").ToString() : string.Empty;

                                    // A gateway rejection stops the record from saving, with the
                                    // gateway's message.
                                    response = UpdateSubscription.Run(crmApiLogin, crmApiTransactionKey, subscriptionId, subscriptionType, authMode, tracingService);
                                    // Only the first gateway message's text reaches the user, even
                                    // when the response carries several.
                                    if (response == null || response.messages.resultCode.ToString() != "Ok")
                                    {
                                        throw new InvalidPluginExecutionException(response == null ? "Subscription not updated" : response.messages.message[0].text);
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when at least one licensing row named MTCCreditCardProcessing exists
        /// and the first one has mtc_isvalid set to true. No rows, a missing flag or a false flag
        /// all give false, and rows after the first are ignored.
        /// </summary>
        private bool LicensingKeyValidate(IOrganizationService _service)
        {
            bool flag = false;
            QueryExpression query = new QueryExpression();
            query.EntityName = "mtc_licensing";
            query.ColumnSet = new ColumnSet(true);
            query.Criteria.AddCondition("mtc_name", ConditionOperator.Equal, "MTCCreditCardProcessing");
            // ColumnSet(true) loads every column of the matching rows, though only mtc_isvalid is
            // read.
            RetrieveMultipleResponse response = (RetrieveMultipleResponse)_service.Execute(new RetrieveMultipleRequest() { Query = query });
            flag = (response != null && response.EntityCollection.Entities.Count > 0) ? (response.EntityCollection.Entities[0].Contains("mtc_isvalid") && (bool)response.EntityCollection.Entities[0]["mtc_isvalid"] == true) : false;
            return flag;
        }
    }
}
