/*
 * Creates or cancels an Authorize.Net recurring card subscription when a recurring billing record
 * is created or updated in Dataverse. Execute first checks the plug-in depth and a licensing
 * record. It then loads the billing record, its linked credit card and the card's gateway
 * authorization record, which supply the connection mode and API credentials. On create it builds
 * an ARB subscription from the address, schedule, decrypted card and amounts, sends it through
 * CreateSubscription and writes the returned subscription id back. On update it cancels the stored
 * subscription and, if the gateway answers Ok, makes the record inactive.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using AuthorizeNet.Api.Contracts.V1;
using net.authorize;
using net.authorize.ARB;
using System.Net;
namespace CreditCardProcessing_Plugin
{
    /// <summary>
    /// Plug-in entry type with no fields, so nothing is kept between executions and every run reads
    /// the licensing, billing, card and gateway data afresh.
    /// </summary>
    public class RecurringBilling : IPlugin
    {

        /// <summary>
        /// Execute Method
        /// </summary>
        /// <param name="serviceProvider"></param>
        public void Execute(IServiceProvider serviceProvider)
        {

            IPluginExecutionContext pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The organization service is created for the calling user, so every retrieve, update
            // and state change below runs with that user's privileges.
            IOrganizationService _service = serviceFactory.CreateOrganizationService(pluginContext.UserId);
            ITracingService t = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Plug-in must execute only if depth is 1.
            if (pluginContext.Depth > 1)
                return;

            // Licensing is checked before any record is read, so a missing or false licence stops
            // the run with an exception before any gateway call is made.
            bool valid = LicensingKeyValidate(_service);
            if (!valid)
            {
                throw new InvalidPluginExecutionException("Not a valid license key , please contact LANTEBEX.");
            }

            // These stay empty unless the authorization record holds both login and transaction
            // key; the update path passes them to the cancel call even when they are still empty.
            string apiLogin = "";
            string apiTransactionKey = "";
            Entity recBillEntity = null;
            // subgateway stays null when credentials are missing, and the create path then skips
            // building and sending a subscription altogether.
            CreateSubscription subgateway = null;
            // response stays null unless a subscription request is actually sent; the create path
            // treats a null response, or one without an id, as a failure.
            ARBCreateSubscriptionResponse response = null;
            ARBCancelSubscriptionResponse cancelResponse;
            Guid recBillEntCreditCardId = Guid.Empty;
            Guid ownerid = Guid.Empty;
            // do this for create or update
            if (pluginContext.InputParameters.Contains("Target") && pluginContext.InputParameters["Target"] is Entity)
            {

                // The record is read again from the service rather than taken from Target, so
                // columns the triggering request did not change are also available; Target only
                // decides whether to go on.
                recBillEntity = _service.Retrieve(pluginContext.PrimaryEntityName, pluginContext.PrimaryEntityId, new ColumnSet("mtccc_name",
                                                                                                                              "mtccc_subcriptionstartdate",
                                                                                                                              "mtccc_subscriptiontype",
                                                                                                                              "mtccc_subscriptioninterval",
                                                                                                                              "mtccc_subcriptionname",
                                                                                                                              "mtccc_subcriptionid",
                                                                                                                              "mtccc_subscriptionbillingcycles",
                                                                                                                              "mtccc_customeremail",
                                                                                                                              "mtccc_customerid",
                                                                                                                              "mtccc_creditcarddetails",
                                                                                                                              "mtccc_paymentamount",
                                                                                                                              "mtccc_trailoccurences",
                                                                                                                              "mtccc_trailperiod",
                                                                                                                              "mtccc_trailamount",
                                                                                                                              "ownerid",
                                                                                                                              "mtccc_address_line1",
                                                                                                                              "mtccc_address_line2",
                                                                                                                              "mtccc_address_line3",
                                                                                                                              "mtccc_bill_to_city",
                                                                                                                              "mtccc_bill_to_stateorprovince",
                                                                                                                              "mtccc_bill_to_zipcode",
                                                                                                                              "mtccc_bill_to_country",
                                                                                                                              "statecode",
                                                                                                                              "statuscode",
                                                                                                                              "mtccc_totaloccurrences"
                                                                                                                              ));
                t.Trace("recurring billing entity" + recBillEntity);

                // Falls back to Guid.Empty when the card lookup is absent or null, and that id is
                // then used for the credit card retrieve below.
                recBillEntCreditCardId = recBillEntity.Contains("mtccc_creditcarddetails") && recBillEntity.GetAttributeValue<EntityReference>("mtccc_creditcarddetails") != null ? recBillEntity.GetAttributeValue<EntityReference>("mtccc_creditcarddetails").Id : Guid.Empty;
                t.Trace("recBillEntCreditCardId" + recBillEntCreditCardId);

                // The owner id is needed only for the exception-user comparison against the
                // gateway record further down.
                ownerid = recBillEntity.Attributes.Contains("ownerid") ? recBillEntity.GetAttributeValue<EntityReference>("ownerid").Id : Guid.Empty;
                t.Trace("Ownerid" + ownerid);


                // The card record supplies the gateway lookup, the encrypted card number, the
                // expiry month and year, and the bill-to first and last names used in the request.
                Entity creditCardEntity_ = _service.Retrieve("mtccc_creditcard", recBillEntCreditCardId, new ColumnSet(
                                                                                    "mtccc_paymentgateway",
                                                                                    "mtccc_encryptedtoken",
                                                                                    "mtccc_name",
                                                                                    "mtccc_type",
                                                                                    "mtccc_address1_line1",
                                                                                    "mtccc_address1_line2",
                                                                                    "mtccc_address1_line3",
                                                                                    "mtccc_bill_to_city",
                                                                                    "mtccc_billtostate",
                                                                                    "mtccc_bill_to_country",
                                                                                    "mtccc_bill_to_zip",
                                                                                    "mtccc_billtofirstname",
                                                                                    "mtccc_lastname",
                                                                                    "mtccc_bill_to_email",
                                                                                    "mtccc_cardcode",
                                                                                    "mtccc_expmonth",
                                                                                    "mtccc_expyear",
                                                                                    "mtccc_creditcardencrypt",
                                                                                    "mtccc_account",
                                                                                    "mtccc_contact"
                                                                                    ));
                t.Trace("credit card entity" + creditCardEntity_);
                if (recBillEntity != null && creditCardEntity_ != null)
                {
                    if (creditCardEntity_ != null && creditCardEntity_.Contains("mtccc_paymentgateway"))
                    {

                        Guid paymentGateway = Guid.Empty;
                        if (creditCardEntity_.Contains("mtccc_paymentgateway"))
                        {
                            // The gateway lookup points to an authorization record that carries
                            // the API credentials, the connection type and the exception user.
                            paymentGateway = creditCardEntity_.GetAttributeValue<EntityReference>("mtccc_paymentgateway").Id;
                        }

                        if (paymentGateway != Guid.Empty)
                        {
                            Entity gatewayEntity = _service.Retrieve("mtccc_authorization", paymentGateway, new ColumnSet(
                                    "mtccc_exceptionuser",
                                    "mtccc_paymentgateway",
                                    "mtccc_connectiontype",
                                    "mtccc_apitransactionkey",
                                    "mtccc_username",
                                    "mtccc_password",
                                    "mtccc_signature",
                                    "mtccc_apilogin"
                                    ));
                            t.Trace("Authorization entity" + gatewayEntity);

                            if (gatewayEntity != null)
                            {
                                // The Connection Type defaults to test when it is missing.
                                ConnectionMode cType;

                                if (gatewayEntity.Contains("mtccc_connectiontype"))
                                {
                                    // The stored value is turned into a boolean: true selects
                                    // ConnectionMode.Live and false selects ConnectionMode.Test,
                                    // so a record whose flag is false posts to the test
                                    // environment.
                                    cType = Convert.ToBoolean(gatewayEntity.Attributes["mtccc_connectiontype"]) ? ConnectionMode.Live : ConnectionMode.Test;
                                }
                                else
                                {
                                    cType = ConnectionMode.Test;
                                }
                                t.Trace("connection mode" + cType);

                                // A record whose owner equals the gateway's exception user is
                                // refused. When neither the owner nor the exception user is
                                // present, both sides are Guid.Empty, the comparison is true and
                                // the same exception is raised.
                                if (ownerid == (gatewayEntity.Attributes.Contains("mtccc_exceptionuser") ? gatewayEntity.GetAttributeValue<EntityReference>("mtccc_exceptionuser").Id : Guid.Empty))
                                {
                                    throw new InvalidPluginExecutionException("Unauthorized access.");
                                }
                                else if (!gatewayEntity.Contains("mtccc_paymentgateway"))
                                {
                                    // Raised when the authorization record has no gateway value;
                                    // login and transaction key are checked separately just below
                                    // and only gate the creation of subgateway.
                                    throw new InvalidPluginExecutionException("Use Valid API Credentials");
                                }
                                if (gatewayEntity.Contains("mtccc_apilogin") && gatewayEntity.Contains("mtccc_apitransactionkey"))
                                {
                                    // Set API credentials

                                    apiLogin = gatewayEntity.Attributes["mtccc_apilogin"].ToString();
                                    apiTransactionKey = gatewayEntity.Attributes["mtccc_apitransactionkey"].ToString();
                                    t.Trace("apiLogin   " + apiLogin);
                                    // CreateSubscription keeps the login, key and mode; its Run
                                    // method is called later, once the whole subscription object
                                    // has been assembled.
                                    subgateway = new CreateSubscription(apiLogin, apiTransactionKey, cType);
                                    t.Trace("subgatewayARB created");

                                }

                                // The message name is lowered before the comparison, so casing
                                // does not matter; the create and update blocks are separate
                                // checks and only one can match in a run.
                                if (pluginContext.MessageName.ToLower() == "create")
                                {
                                    t.Trace("message create");
                                    if (subgateway != null)
                                    {
                                        if (recBillEntity != null)
                                        {
                                            //Billing To Address.....
                                            string billingLine1 = string.Empty, billingLine2 = string.Empty, billingLine3 = string.Empty, billingCity = string.Empty, billingstate = string.Empty, billingZipCode = string.Empty, billingCountry = string.Empty;
                                            // Each address part missing from the billing record
                                            // stays an empty string instead of raising an error.
                                            if (recBillEntity.Contains("mtccc_address_line1"))
                                            {
                                                billingLine1 = recBillEntity["mtccc_address_line1"].ToString();
                                            }
                                            if (recBillEntity.Contains("mtccc_address_line2"))
                                            {
                                                billingLine2 = recBillEntity["mtccc_address_line2"].ToString();
                                            }
                                            if (recBillEntity.Contains("mtccc_address_line3"))
                                            {
                                                billingLine3 = recBillEntity["mtccc_address_line3"].ToString();
                                            }
                                            if (recBillEntity.Contains("mtccc_bill_to_city"))
                                            {
                                                billingCity = recBillEntity["mtccc_bill_to_city"].ToString();
                                            }
                                            if (recBillEntity.Contains("mtccc_bill_to_stateorprovince"))
                                            {
                                                billingstate = recBillEntity["mtccc_bill_to_stateorprovince"].ToString();
                                            }
                                            if (recBillEntity.Contains("mtccc_bill_to_zipcode"))
                                            {
                                                billingZipCode = recBillEntity["mtccc_bill_to_zipcode"].ToString();
                                            }
                                            if (recBillEntity.Contains("mtccc_bill_to_country"))
                                            {
                                                billingCountry = recBillEntity["mtccc_bill_to_country"].ToString();
                                            }
                                            t.Trace("1");

                                            //Bil To first and last name..
                                            string firstname = string.Empty, lastname = string.Empty;
                                            // First and last name come from the card record, not
                                            // from the billing record, while the street, city,
                                            // state, zip and country come from the billing record.
                                            if (creditCardEntity_.Contains("mtccc_billtofirstname"))
                                            {
                                                firstname = creditCardEntity_.GetAttributeValue<string>("mtccc_billtofirstname").ToString();
                                            }
                                            if (creditCardEntity_.Contains("mtccc_lastname"))
                                            {
                                                lastname = creditCardEntity_.GetAttributeValue<string>("mtccc_lastname").ToString();
                                            }

                                            //Bil To Address
                                            nameAndAddressType billToAddress = new nameAndAddressType
                                            {
                                                firstName = firstname,
                                                lastName = lastname,
                                                address = billingLine1 + " " + billingLine2 + " " + billingLine3,
                                                city = billingCity,
                                                state = billingstate,
                                                zip = billingZipCode,
                                                country = billingCountry
                                            };
                                            t.Trace("billToAddress" + billToAddress);

                                            //Payment Schedule Interval
                                            paymentScheduleTypeInterval intervalInfo = new paymentScheduleTypeInterval();

                                            // Amount 
                                            if (recBillEntity.Contains("mtccc_paymentamount"))
                                            {
                                                // Without a payment amount no subscription is sent,
                                                // response stays null and the run ends with
                                                // "Subscription id not created".
                                                var amount = recBillEntity.GetAttributeValue<Money>("mtccc_paymentamount").Value;
                                                t.Trace("amount" + recBillEntity.GetAttributeValue<Money>("mtccc_paymentamount").Value);
                                                // Type, email, subscription name and interval must
                                                // all be present before any request is built; the
                                                // email is required here but is not copied into the
                                                // request.
                                                if (recBillEntity.Contains("mtccc_subscriptiontype") && recBillEntity.Contains("mtccc_customeremail") && recBillEntity.Contains("mtccc_subcriptionname") && recBillEntity.Contains("mtccc_subscriptioninterval"))
                                                {

                                                    //Payment Schedule Interval length 
                                                    t.Trace(" interval.length" + Convert.ToInt16(recBillEntity["mtccc_subscriptioninterval"]));
                                                    // The interval is converted to Int16, so a value
                                                    // outside that range makes Convert throw an
                                                    // OverflowException before anything is sent.
                                                    intervalInfo.length = Convert.ToInt16(recBillEntity["mtccc_subscriptioninterval"]);

                                                    //Payment Schedule Interval unit.
                                                    intervalInfo.unit = ((OptionSetValue)recBillEntity["mtccc_subscriptiontype"]).Value == 2 ? ARBSubscriptionUnitEnum.months : ARBSubscriptionUnitEnum.days;
                                                    // Option value 2 selects months and any other value
                                                    // selects days; for example, interval 3 with type 2
                                                    // bills every three months, while interval 3 with
                                                    // type 1 bills every three days.
                                                    t.Trace("interval.unit" + ((OptionSetValue)recBillEntity["mtccc_subscriptiontype"]).Value);

                                                    // Start date and total occurrences are read with the
                                                    // indexer, while trial occurrences falls back to 0
                                                    // when the attribute is absent.
                                                    paymentScheduleType schedule = new paymentScheduleType
                                                    {
                                                        interval = intervalInfo,
                                                        startDate = Convert.ToDateTime(recBillEntity["mtccc_subcriptionstartdate"]),
                                                        totalOccurrences = Convert.ToInt16(recBillEntity["mtccc_totaloccurrences"]),
                                                        trialOccurrences = recBillEntity.Contains("mtccc_trailoccurences") ? Convert.ToInt16(recBillEntity["mtccc_trailoccurences"]) : Convert.ToInt16(0)
                                                    };


                                                    // The stored encrypted number is decrypted with
                                                    // StringCipher only when the card object is built.
                                                    // The expiry is the year value, a hyphen, then the
                                                    // month value with no padding, so month 7 stays "7".
                                                    var encryptedstring = creditCardEntity_["mtccc_creditcardencrypt"].ToString();
                                                    // Credit Card Information
                                                    creditCardType creditCard = new creditCardType
                                                    {
                                                        cardNumber = StringCipher.Decrypt(encryptedstring, "YOUR_PASSPHRASE"),
                                                        expirationDate = creditCardEntity_["mtccc_expyear"].ToString() + "-" + creditCardEntity_["mtccc_expmonth"].ToString()
                                                    };
                                                    // The card is wrapped as the Item of paymentType,
                                                    // which is the form the subscription's payment field
                                                    // takes.
                                                    paymentType ccpayment = new paymentType
                                                    {
                                                        Item = creditCard
                                                    };
                                                    // Trial amount falls back to 0 when not set, and the
                                                    // subscription name falls back to an empty string in
                                                    // the same way.
                                                    t.Trace("amount  " + amount);
                                                    //Subscription
                                                    ARBSubscriptionType subscription = new ARBSubscriptionType
                                                    {
                                                        name = recBillEntity.Contains("mtccc_subcriptionname") ? recBillEntity.GetAttributeValue<string>("mtccc_subcriptionname").ToString() : string.Empty,
                                                        amount = amount,
                                                        trialAmount = recBillEntity.Contains("mtccc_trailamount") ? recBillEntity.GetAttributeValue<Money>("mtccc_trailamount").Value : 0,
                                                        paymentSchedule = schedule,
                                                        billTo = billToAddress,
                                                        payment = ccpayment
                                                    };
                                                    t.Trace("hello1");


                                                    // Run sends the subscription through the gateway
                                                    // with the tracing service. The subscriptionId on
                                                    // the returned response alone decides whether the
                                                    // create counts as successful.
                                                    response = subgateway.Run(subscription, t);
                                                    t.Trace("hello5");
                                                }

                                            }

                                        }
                                        try
                                        {
                                            // On success the subscription name is copied into the
                                            // primary name and the gateway id is stored. This
                                            // Update is issued from inside the plug-in, so it
                                            // arrives at a depth above one and the depth check at
                                            // the top returns early for it.
                                            if (response != null && response.subscriptionId != null)
                                            {
                                                t.Trace("sub Id" + response.subscriptionId);
                                                recBillEntity["mtccc_name"] = recBillEntity.Contains("mtccc_subcriptionname") ? recBillEntity["mtccc_subcriptionname"].ToString() : string.Empty;
                                                recBillEntity["mtccc_subcriptionid"] = response.subscriptionId;
                                                _service.Update(recBillEntity);
                                            }
                                            else
                                            {
                                                // Every failure to obtain an id ends here, including
                                                // the cases where no request was sent because of
                                                // missing amount or schedule fields.
                                                throw new InvalidPluginExecutionException("Subscription id not created");
                                            }
                                        }
                                        catch (InvalidPluginExecutionException ex)
                                        {
                                            // The exception is raised again carrying only the
                                            // message text, so the stack of the original throw is
                                            // not kept.
                                            throw new InvalidPluginExecutionException(ex.Message);
                                        }
                                    }
                                }
                                // The update path does not look at which fields changed; any
                                // update at depth one on a record with a stored subscription id
                                // sends a cancel request.
                                if (pluginContext.MessageName.ToLower() == "update")
                                {
                                    t.Trace("Update");

                                    // The subscription id is the one written back by the create
                                    // path above; records that never received one leave this
                                    // empty.
                                    var subscriptionId = recBillEntity.Attributes.Contains("mtccc_subcriptionid") ? recBillEntity.GetAttributeValue<string>("mtccc_subcriptionid").ToString() : string.Empty;
                                    t.Trace("subscriptionId " + subscriptionId);
                                    // An empty id means nothing was subscribed, so no gateway call
                                    // is made and the record is left as it is.
                                    if (subscriptionId != string.Empty)
                                    {

                                        // The cancel call uses the login, key and mode read from
                                        // the same authorization record as the create path.
                                        cancelResponse = CancelSubscription.Run(apiLogin, apiTransactionKey, subscriptionId, cType, t);

                                        t.Trace("cancelResponse " + cancelResponse);
                                        t.Trace("cancelResponse " + cancelResponse.messages.resultCode.ToString());
                                        // The result code is compared as the string "Ok"; any
                                        // other result leaves the record state unchanged and
                                        // raises no exception.
                                        if (cancelResponse.messages.resultCode.ToString() == "Ok")
                                        {
                                            var request = new Microsoft.Crm.Sdk.Messages.SetStateRequest();
                                            request.EntityMoniker = new EntityReference(pluginContext.PrimaryEntityName, pluginContext.PrimaryEntityId);
                                            request.State = new OptionSetValue(1);  //inactive State
                                            request.Status = new OptionSetValue(2); // Subscription Status as Cancelled
                                            // The state change goes to the same record that
                                            // triggered the plug-in, identified by its primary
                                            // entity name and id.
                                            _service.Execute(request);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Validate the licensing key
        /// </summary>
        /// <param name="_service"></param>
        /// <returns></returns>
        bool LicensingKeyValidate(IOrganizationService _service)
        {
            bool retVal;
            // Queries the licensing entity for records matching a fixed product name, returning
            // all columns.
            var query = new QueryExpression();
            query.EntityName = "lantebex_licensing";
            query.ColumnSet = new ColumnSet(true);
            query.Criteria.AddCondition("lantebex_name", ConditionOperator.Equal, "LANTEBEXCreditCardProcessing");
            var request2 = new Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest();
            request2.Query = query;
            var response2 = (Microsoft.Xrm.Sdk.Messages.RetrieveMultipleResponse)_service.Execute(request2);
            // Only the first match is read when several records share the name; no match makes the
            // licence invalid.
            if (response2 != null && response2.EntityCollection.Entities.Count > 0)
            {
                // True only when the is-valid attribute is present and holds true; a record
                // without that attribute counts as invalid.
                retVal = response2.EntityCollection.Entities[0].Contains("lantebex_isvalid") && (bool)response2.EntityCollection.Entities[0]["lantebex_isvalid"] == true ? true : false;
            }
            else
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Method to convert ARBStatusEnum to OptionSet
        /// </summary>
        /// <param name="updateStatus"></param>
        /// <returns></returns>
        int SubscriptionStatusValue(ARBSubscriptionStatusEnum updateStatus)
        {
            // The switch works on the enum member's name as returned by ToString, so only the
            // lowercase names below match.
            var subscriptionStatusstr = updateStatus.ToString();
            switch (subscriptionStatusstr)
            {
                // Active maps to 0, while the other four known statuses map to four consecutive
                // option-set values.
                case "active":
                    return 0;
                case "canceled":
                    return 621260000;
                case "expired":
                    return 621260001;
                case "suspended":
                    return 621260002;
                case "terminated":
                    return 621260003;
                // Any status name not listed above returns 505.
                default:
                    return 505;
            }
        }

    }
}
