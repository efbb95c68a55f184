// Stand-in for the ARB controllers of the Authorize.Net SDK (namespaces
// AuthorizeNet.Api.Controllers.Bases and AuthorizeNet.Api.Controllers): each Execute reads the
// environment and credentials set on ApiOperationBase<ANetApiRequest, ANetApiResponse> and runs
// the request against the in-memory gateway in Gateway.cs.
using System;
using System.Linq;
using AuthorizeNet.Api.Contracts.V1;
using AuthorizeNet.Api.Controllers.Bases;
using Microsoft.Xrm.Sdk;

namespace AuthorizeNet.Api.Controllers.Bases
{
    public abstract class ApiOperationBase<TQ, TS> where TQ : ANetApiRequest where TS : ANetApiResponse, new()
    {
        private readonly TQ _request;
        private TS _response;
        private ITracingService _tracing;

        protected ApiOperationBase(TQ request)
        {
            _request = request;
        }

        public static AuthorizeNet.Environment RunEnvironment { get; set; }

        public static merchantAuthenticationType MerchantAuthentication { get; set; }

        /// <summary>Keeps the tracing service through which Execute reports what it sent and got back.</summary>
        public void Exec(ITracingService tracing)
        {
            _tracing = tracing;
        }

        public void Execute()
        {
            // When RunEnvironment was never set, this stub falls back to the sandbox, whereas the
            // SDK's Execute throws an ArgumentException for a missing environment.
            var environment = ApiOperationBase<ANetApiRequest, ANetApiResponse>.RunEnvironment ?? AuthorizeNet.Environment.SANDBOX;
            var authentication = ApiOperationBase<ANetApiRequest, ANetApiResponse>.MerchantAuthentication;
            Trace(typeof(TQ).Name + " sent to " + environment.Name + " as " + (authentication == null ? "" : authentication.name));
            // Any non-empty login and key are accepted and select or create an account, where the
            // real gateway answers unknown credentials with E00007.
            Account account = authentication == null ? null : Gateway.Open(environment, authentication.name, authentication.Item as string);
            _response = account == null ? Answer("E00007", Gateway.AuthenticationFailed) : Process(account, _request);
            Trace(typeof(TS).Name + ": " + _response.messages.resultCode + " " + String.Join(" ", _response.messages.message.Select(m => m.code + " " + m.text)));
        }

        public TS GetApiResponse()
        {
            return _response;
        }

        internal abstract TS Process(Account account, TQ request);

        /// <summary>A response carrying one message: I-codes are Ok, the rest are errors.</summary>
        internal static TS Answer(string code, string text)
        {
            return new TS { messages = new messagesType { resultCode = code.StartsWith("I") ? messageTypeEnum.Ok : messageTypeEnum.Error, message = new[] { new messagesTypeMessage { code = code, text = text } } } };
        }

        /// <summary>The ARB checks of a subscription's values; null when they pass, else the error response.</summary>
        internal static TS Check(ARBSubscriptionType subscription)
        {
            if (subscription == null || subscription.paymentSchedule == null || subscription.paymentSchedule.interval == null)
            {
                return Answer("E00003", "The subscription and its payment schedule are required.");
            }
            if (subscription.amount <= 0)
            {
                return Answer("E00012", "The amount must be greater than zero.");
            }
            var interval = subscription.paymentSchedule.interval;
            if (interval.unit == ARBSubscriptionUnitEnum.months ? interval.length < 1 || interval.length > 12 : interval.length < 7 || interval.length > 365)
            {
                return Answer("E00014", "The interval length must be 1 to 12 months or 7 to 365 days.");
            }
            if (subscription.paymentSchedule.totalOccurrences < 1)
            {
                return Answer("E00015", "The total occurrences must be at least 1.");
            }
            var card = subscription.payment == null ? null : subscription.payment.Item as creditCardType;
            if (card == null || !Gateway.PassesLuhn(card.cardNumber))
            {
                return Answer("E00013", "Card Number is invalid.");
            }
            string[] expiration = (card.expirationDate ?? "").Split('-');
            int year, month;
            if (expiration.Length != 2 || expiration[0].Length != 4 || !Int32.TryParse(expiration[0], out year) || !Int32.TryParse(expiration[1], out month) || Gateway.IsExpired(year, month))
            {
                return Answer("E00013", "Expiration Date is invalid.");
            }
            return null;
        }

        internal static TS Find(Account account, string subscriptionId, out StoredSubscription stored)
        {
            return account.Subscriptions.TryGetValue(subscriptionId ?? "", out stored) ? null : Answer("E00035", "The subscription cannot be found.");
        }

        private void Trace(string line)
        {
            if (_tracing != null)
            {
                _tracing.Trace(line);
            }
        }
    }
}

namespace AuthorizeNet.Api.Controllers
{
    public class ARBCreateSubscriptionController : ApiOperationBase<ARBCreateSubscriptionRequest, ARBCreateSubscriptionResponse>
    {
        public ARBCreateSubscriptionController(ARBCreateSubscriptionRequest request) : base(request)
        {
        }

        internal override ARBCreateSubscriptionResponse Process(Account account, ARBCreateSubscriptionRequest request)
        {
            var error = Check(request.subscription);
            if (error != null)
            {
                return error;
            }
            var response = Answer("I00001", "Successful.");
            response.subscriptionId = Gateway.NewId();
            // The request's subscription object is stored as it is, not copied, so the caller's
            // later changes to it show up in the stored subscription, unlike on the real servers.
            account.Subscriptions.Add(response.subscriptionId, new StoredSubscription { Subscription = request.subscription, Status = ARBSubscriptionStatusEnum.active });
            return response;
        }
    }

    public class ARBUpdateSubscriptionController : ApiOperationBase<ARBUpdateSubscriptionRequest, ARBUpdateSubscriptionResponse>
    {
        public ARBUpdateSubscriptionController(ARBUpdateSubscriptionRequest request) : base(request)
        {
        }

        internal override ARBUpdateSubscriptionResponse Process(Account account, ARBUpdateSubscriptionRequest request)
        {
            StoredSubscription stored;
            var error = Find(account, request.subscriptionId, out stored) ?? Check(request.subscription);
            if (error != null)
            {
                return error;
            }
            if (stored.Status == ARBSubscriptionStatusEnum.canceled)
            {
                return Answer("E00037", "Subscriptions that are canceled cannot be updated.");
            }
            stored.Subscription = request.subscription;
            return Answer("I00001", "Successful.");
        }
    }

    public class ARBCancelSubscriptionController : ApiOperationBase<ARBCancelSubscriptionRequest, ARBCancelSubscriptionResponse>
    {
        public ARBCancelSubscriptionController(ARBCancelSubscriptionRequest request) : base(request)
        {
        }

        internal override ARBCancelSubscriptionResponse Process(Account account, ARBCancelSubscriptionRequest request)
        {
            StoredSubscription stored;
            var error = Find(account, request.subscriptionId, out stored);
            if (error != null)
            {
                return error;
            }
            stored.Status = ARBSubscriptionStatusEnum.canceled;
            return Answer("I00001", "Successful.");
        }
    }
}
