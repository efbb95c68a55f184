/*
 * Sends an Authorize.Net ARB update for one existing subscription. It sets the environment and
 * merchant credentials on the controller base, wraps the given subscription data and id in an
 * update request, runs the controller and returns its response. RunEnvironment and
 * MerchantAuthentication are static on ApiOperationBase, so they must be set before Execute, and
 * they stay in place for later calls on that base type.
 */
using System;


using AuthorizeNet.Api.Contracts.V1;
using AuthorizeNet.Api.Controllers;
using AuthorizeNet.Api.Controllers.Bases;
using AuthorizeNet;
using CreditCardProcessing_Plugin;
using Microsoft.Xrm.Sdk;

namespace net.authorize.sample
{
    public class UpdateSubscription
    {
        public static ARBUpdateSubscriptionResponse Run(string ApiLoginID, string ApiTransactionKey, string subscriptionId, ARBSubscriptionType subscriptionType , ConnectionMode mode, ITracingService _tracing)
        {
            Console.WriteLine("Update Subscription Sample");

            // Live targets production, Test the sandbox, as CreateSubscription does.
            ApiOperationBase<ANetApiRequest, ANetApiResponse>.RunEnvironment = mode == ConnectionMode.Live ? AuthorizeNet.Environment.PRODUCTION : AuthorizeNet.Environment.SANDBOX;

            // The credentials pair the login id with the transaction key, selected through
            // ItemElementName.
            ApiOperationBase<ANetApiRequest, ANetApiResponse>.MerchantAuthentication = new merchantAuthenticationType()
            {
                name = ApiLoginID,
                ItemElementName = ItemChoiceType.transactionKey,
                Item = ApiTransactionKey,
            };
            // define the request
            var request = new ARBUpdateSubscriptionRequest();
            request.subscription = subscriptionType;
            request.subscriptionId = subscriptionId;

            // instantiate the controller that will call the service
            var controller = new ARBUpdateSubscriptionController(request);
            controller.Exec(_tracing);

            // Execute sends the request. Errors come back in the response rather than as
            // exceptions, so callers must check its result.
            controller.Execute();

            // get the response from the service (errors contained if any)

            return controller.GetApiResponse();
        }
    }
}
