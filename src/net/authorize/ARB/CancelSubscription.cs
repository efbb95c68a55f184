using System;


using AuthorizeNet.Api.Contracts.V1;
using AuthorizeNet.Api.Controllers;
using AuthorizeNet.Api.Controllers.Bases;
using CreditCardProcessing_Plugin;
using Microsoft.Xrm.Sdk;

namespace net.authorize.ARB
{
    public class CancelSubscription
    {
        /// <summary>
        /// Sets the gateway environment chosen by the connection mode and the credentials as static
        /// state shared by every controller, then cancels the subscription. The response carries
        /// error messages instead of a success result when the gateway refuses.
        /// </summary>
        public static ARBCancelSubscriptionResponse Run(string ApiLoginID, string ApiTransactionKey, string subscriptionId, ConnectionMode mode, ITracingService _tracing)
        {
            Console.WriteLine("Cancel Subscription");

            ApiOperationBase<ANetApiRequest, ANetApiResponse>.RunEnvironment = mode == ConnectionMode.Live ? AuthorizeNet.Environment.PRODUCTION : AuthorizeNet.Environment.SANDBOX;

            ApiOperationBase<ANetApiRequest, ANetApiResponse>.MerchantAuthentication = new merchantAuthenticationType()
            {
                name = ApiLoginID,
                ItemElementName = ItemChoiceType.transactionKey,
                Item = ApiTransactionKey,
            };
            // define the request
            var request = new ARBCancelSubscriptionRequest();
            request.subscriptionId = subscriptionId;

            // instantiate the controller that will call the service
            var controller = new ARBCancelSubscriptionController(request);
            controller.Exec(_tracing);

            controller.Execute();

            // get the response from the service (errors contained if any)
            return controller.GetApiResponse();
        }
    }
}
