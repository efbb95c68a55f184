// Stand-in for the customer-profile part of the Authorize.Net SDK (namespace AuthorizeNet): only
// the members the plug-ins call, working on the in-memory gateway in Gateway.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AuthorizeNet
{
    public enum ServiceMode
    {
        Test,
        Live
    }

    public class Address
    {
        public string First { get; set; }
        public string Last { get; set; }
        public string Company { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
    }

    public class PaymentProfile
    {
        public string ProfileID { get; set; }
        public string CardNumber { get; set; }
    }

    public class Customer
    {
        public string ID { get; set; }
        public string ProfileID { get; set; }
        public string Email { get; set; }
        public string Description { get; set; }
        public Address BillingAddress { get; set; }
        public IList<PaymentProfile> PaymentProfiles { get; set; }
    }

    public class Order
    {
        public Order(string profileID, string paymentProfileID, string shippingAddressID)
        {
            CustomerProfileID = profileID;
            PaymentProfileID = paymentProfileID;
            ShippingAddressID = shippingAddressID;
        }

        public string CustomerProfileID { get; private set; }
        public string PaymentProfileID { get; private set; }
        public string ShippingAddressID { get; private set; }
        public string InvoiceNumber { get; set; }
        public decimal Amount { get; set; }
    }

    public interface IGatewayResponse
    {
        string ResponseCode { get; }
        bool Approved { get; }
        string Message { get; }
        string TransactionID { get; }
        string AuthorizationCode { get; }
        decimal Amount { get; }
    }

    internal class GatewayResponse : IGatewayResponse
    {
        public string ResponseCode { get; set; }
        public bool Approved { get; set; }
        public string Message { get; set; }
        public string TransactionID { get; set; }
        public string AuthorizationCode { get; set; }
        public decimal Amount { get; set; }
    }

    public interface ICustomerGateway
    {
        IGatewayResponse Refund(string profileID, string paymentProfileID, string transactionID, decimal amount);
    }

    public class CustomerGateway : ICustomerGateway
    {
        private const string Approved = "This transaction has been approved.";
        private readonly Account _account;

        public CustomerGateway(string apiLogin, string transactionKey) : this(apiLogin, transactionKey, ServiceMode.Test)
        {
        }

        public CustomerGateway(string apiLogin, string transactionKey, ServiceMode mode)
        {
            // Credentials are not checked: any non-empty pair opens an account, where the real
            // gateway refuses unknown ones. An empty pair fails only at the first call that needs
            // the account.
            _account = Gateway.Open(mode == ServiceMode.Live ? Environment.PRODUCTION : Environment.SANDBOX, apiLogin, transactionKey);
        }

        public Customer CreateCustomer(string email, string description)
        {
            var customer = new Customer { ProfileID = Gateway.NewId(), Email = email, Description = description };
            Account().Customers.Add(customer.ProfileID, customer);
            return new Customer { ProfileID = customer.ProfileID, Email = email, Description = description, PaymentProfiles = new List<PaymentProfile>() };
        }

        public bool UpdateCustomer(Customer customer)
        {
            Customer stored = Find(customer.ProfileID);
            stored.Email = customer.Email;
            stored.Description = customer.Description;
            stored.BillingAddress = customer.BillingAddress;
            return true;
        }

        public string AddCreditCard(string profileID, string cardNumber, int month, int year, string cardCode, Address billToAddress)
        {
            Find(profileID);
            // Only the length, the digits and the expiry are checked here; cardCode and
            // billToAddress are ignored, while the SDK sends both to the gateway.
            if (cardNumber == null || cardNumber.Length < 13 || cardNumber.Length > 16 || !cardNumber.All(Char.IsDigit))
            {
                throw new InvalidOperationException("Error processing request: E00013 - Card Number is invalid.");
            }
            if (Gateway.IsExpired(year, month))
            {
                throw new InvalidOperationException("Error processing request: E00013 - Expiration Date is invalid.");
            }
            string paymentProfileID = Gateway.NewId();
            _account.Cards.Add(paymentProfileID, new StoredCard { ProfileId = profileID, Number = cardNumber, Month = month, Year = year });
            return paymentProfileID;
        }

        public Customer GetCustomer(string profileID)
        {
            Customer stored = Find(profileID);
            return new Customer
            {
                ID = stored.ID,
                ProfileID = stored.ProfileID,
                Email = stored.Email,
                Description = stored.Description,
                BillingAddress = stored.BillingAddress,
                PaymentProfiles = _account.Cards.Where(c => c.Value.ProfileId == profileID)
                    .Select(c => new PaymentProfile { ProfileID = c.Key, CardNumber = "XXXX" + c.Value.Number.Substring(c.Value.Number.Length - 4) }).ToList()
            };
        }

        public IGatewayResponse Authorize(Order order)
        {
            return Charge(order, "authorizedPendingCapture");
        }

        public IGatewayResponse AuthorizeAndCapture(Order order)
        {
            return Charge(order, "capturedPendingSettlement");
        }

        public IGatewayResponse Refund(string profileID, string paymentProfileID, string transactionID, decimal amount)
        {
            FindCard(profileID, paymentProfileID);
            StoredTransaction original;
            string declined = null;
            // Captured charges here keep the status capturedPendingSettlement and can be refunded
            // at once. The real gateway refunds only settled transactions, and settling happens in
            // a later batch.
            if (!_account.Transactions.TryGetValue(transactionID ?? "", out original) || original.ProfileId != profileID || original.PaymentProfileId != paymentProfileID || original.Status != "capturedPendingSettlement")
            {
                declined = "The referenced transaction does not meet the criteria for issuing a credit.";
            }
            else if (amount <= 0)
            {
                declined = "A valid amount is required.";
            }
            else if (amount > original.Amount - original.Refunded)
            {
                declined = "The sum of credits against the referenced transaction would exceed original debit amount.";
            }
            if (declined == null)
            {
                original.Refunded += amount;
            }
            return Record(profileID, paymentProfileID, amount, declined, "refundPendingSettlement");
        }

        public string GetTransactionDetail(string transactionID)
        {
            StoredTransaction transaction;
            if (!Account().Transactions.TryGetValue(transactionID ?? "", out transaction))
            {
                throw new InvalidOperationException("Error processing request: E00040 - " + Gateway.NotFound);
            }
            return transaction.Status;
        }

        private IGatewayResponse Charge(Order order, string status)
        {
            StoredCard card = FindCard(order.CustomerProfileID, order.PaymentProfileID);
            string declined = null;
            if (order.Amount <= 0)
            {
                declined = "A valid amount is required.";
            }
            else if (!Gateway.PassesLuhn(card.Number))
            {
                declined = "The credit card number is invalid.";
            }
            else if (Gateway.IsExpired(card.Year, card.Month))
            {
                declined = "The credit card has expired.";
            }
            return Record(order.CustomerProfileID, order.PaymentProfileID, order.Amount, declined, status);
        }

        private IGatewayResponse Record(string profileID, string paymentProfileID, decimal amount, string declined, string status)
        {
            string id = Gateway.NewId();
            _account.Transactions.Add(id, new StoredTransaction { ProfileId = profileID, PaymentProfileId = paymentProfileID, Amount = amount, Status = declined == null ? status : "declined" });
            return new GatewayResponse
            {
                ResponseCode = declined == null ? "1" : "3",
                Approved = declined == null,
                Message = declined ?? Approved,
                TransactionID = id,
                AuthorizationCode = declined == null ? Gateway.NewAuthorizationCode() : "",
                Amount = amount
            };
        }

        private Account Account()
        {
            if (_account == null)
            {
                throw new InvalidOperationException("Error processing request: E00007 - " + Gateway.AuthenticationFailed);
            }
            return _account;
        }

        private Customer Find(string profileID)
        {
            Customer customer;
            if (!Account().Customers.TryGetValue(profileID ?? "", out customer))
            {
                throw new InvalidOperationException("Error processing request: E00040 - " + Gateway.NotFound);
            }
            return customer;
        }

        private StoredCard FindCard(string profileID, string paymentProfileID)
        {
            Find(profileID);
            StoredCard card;
            if (!_account.Cards.TryGetValue(paymentProfileID ?? "", out card) || card.ProfileId != profileID)
            {
                throw new InvalidOperationException("Error processing request: E00040 - " + Gateway.NotFound);
            }
            return card;
        }
    }
}
