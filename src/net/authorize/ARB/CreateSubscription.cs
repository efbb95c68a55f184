using System;


using AuthorizeNet.Api.Contracts.V1;
using AuthorizeNet.Api.Controllers;
using AuthorizeNet.Api.Controllers.Bases;
using CreditCardProcessing_Plugin;
using Microsoft.Xrm.Sdk;

namespace net.authorize.ARB
{
    public class CreateSubscription
    {
        private readonly string _apiLoginID;
        private readonly string _apiTransactionKey;
        private readonly ConnectionMode _mode;

        public CreateSubscription(string ApiLoginID, string ApiTransactionKey, ConnectionMode mode)
        {
            _apiLoginID = ApiLoginID;
            _apiTransactionKey = ApiTransactionKey;
            _mode = mode;
        }

        /// <summary>
        /// Sets the gateway environment chosen by the connection mode and the credentials as static
        /// state shared by every controller, then creates the subscription.
        /// </summary>
        public ARBCreateSubscriptionResponse Run(ARBSubscriptionType subscriptionType, ITracingService _tracing)
        {
            Console.WriteLine("Create Subscription");

            ApiOperationBase<ANetApiRequest, ANetApiResponse>.RunEnvironment = _mode == ConnectionMode.Live ? AuthorizeNet.Environment.PRODUCTION : AuthorizeNet.Environment.SANDBOX;

            ApiOperationBase<ANetApiRequest, ANetApiResponse>.MerchantAuthentication = new merchantAuthenticationType()
            {
                name = _apiLoginID,
                ItemElementName = ItemChoiceType.transactionKey,
                Item = _apiTransactionKey,
            };
            // define the request
            var request = new ARBCreateSubscriptionRequest();
            request.subscription = subscriptionType;

            // instantiate the controller that will call the service
            var controller = new ARBCreateSubscriptionController(request);
            controller.Exec(_tracing);

            controller.Execute();

            // get the response from the service (errors contained if any)
            return controller.GetApiResponse();
        }
    }
}
