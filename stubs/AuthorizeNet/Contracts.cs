// Stand-in for the ARB request, response and schedule types of the Authorize.Net SDK
// (namespace AuthorizeNet.Api.Contracts.V1): only the members the project names.
using System;

namespace AuthorizeNet.Api.Contracts.V1
{
    /// <summary>
    /// The SDK's ItemChoiceType also names other credential kinds, such as sessionToken; this stub
    /// offers only transactionKey.
    /// </summary>
    public enum ItemChoiceType
    {
        transactionKey
    }

    public enum messageTypeEnum
    {
        Ok,
        Error
    }

    public enum ARBSubscriptionUnitEnum
    {
        days,
        months
    }

    public enum ARBSubscriptionStatusEnum
    {
        active,
        expired,
        suspended,
        canceled,
        terminated
    }

    public class merchantAuthenticationType
    {
        public string name { get; set; }
        public ItemChoiceType ItemElementName { get; set; }
        public object Item { get; set; }
    }

    public class messagesTypeMessage
    {
        public string code { get; set; }
        public string text { get; set; }
    }

    public class messagesType
    {
        public messageTypeEnum resultCode { get; set; }
        public messagesTypeMessage[] message { get; set; }
    }

    public class ANetApiRequest
    {
    }

    /// <summary>
    /// The SDK's response also carries refId and sessionToken; here only messages is kept.
    /// </summary>
    public class ANetApiResponse
    {
        public messagesType messages { get; set; }
    }

    public class paymentScheduleTypeInterval
    {
        public short length { get; set; }
        public ARBSubscriptionUnitEnum unit { get; set; }
    }

    public class paymentScheduleType
    {
        public paymentScheduleTypeInterval interval { get; set; }
        public DateTime startDate { get; set; }
        public short totalOccurrences { get; set; }
        public short trialOccurrences { get; set; }
    }

    public class nameAndAddressType
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
    }

    public class creditCardType
    {
        public string cardNumber { get; set; }
        public string expirationDate { get; set; }
    }

    public class paymentType
    {
        public object Item { get; set; }
    }

    public class ARBSubscriptionType
    {
        public string name { get; set; }
        public decimal amount { get; set; }
        public decimal trialAmount { get; set; }
        public paymentScheduleType paymentSchedule { get; set; }
        public nameAndAddressType billTo { get; set; }
        public paymentType payment { get; set; }
    }

    public class ARBCreateSubscriptionRequest : ANetApiRequest
    {
        public ARBSubscriptionType subscription { get; set; }
    }

    public class ARBCreateSubscriptionResponse : ANetApiResponse
    {
        public string subscriptionId { get; set; }
    }

    public class ARBUpdateSubscriptionRequest : ANetApiRequest
    {
        public string subscriptionId { get; set; }
        public ARBSubscriptionType subscription { get; set; }
    }

    public class ARBUpdateSubscriptionResponse : ANetApiResponse
    {
    }

    public class ARBCancelSubscriptionRequest : ANetApiRequest
    {
        public string subscriptionId { get; set; }
    }

    public class ARBCancelSubscriptionResponse : ANetApiResponse
    {
    }
}
