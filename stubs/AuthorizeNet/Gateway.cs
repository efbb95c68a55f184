// Stand-in for the Authorize.Net servers behind the SDK replacement: one in-memory account per
// environment and API login, shared by the customer calls and the ARB controllers, holding
// customer profiles, payment profiles, transactions and subscriptions for this process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AuthorizeNet
{
    public class Environment
    {
        /// <summary>
        /// The SDK's Environment also holds the gateway URLs for each environment; here it is only
        /// a name, used to key the in-memory accounts.
        /// </summary>
        public static readonly Environment SANDBOX = new Environment("sandbox");
        public static readonly Environment PRODUCTION = new Environment("production");

        private Environment(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    internal class StoredCard
    {
        public string ProfileId;
        public string Number;
        public int Month;
        public int Year;
    }

    internal class StoredTransaction
    {
        public string ProfileId;
        public string PaymentProfileId;
        public decimal Amount;
        public decimal Refunded;
        public string Status;
    }

    internal class StoredSubscription
    {
        public Api.Contracts.V1.ARBSubscriptionType Subscription;
        public Api.Contracts.V1.ARBSubscriptionStatusEnum Status;
    }

    internal class Account
    {
        public readonly Dictionary<string, Customer> Customers = new Dictionary<string, Customer>();
        public readonly Dictionary<string, StoredCard> Cards = new Dictionary<string, StoredCard>();
        public readonly Dictionary<string, StoredTransaction> Transactions = new Dictionary<string, StoredTransaction>();
        public readonly Dictionary<string, StoredSubscription> Subscriptions = new Dictionary<string, StoredSubscription>();
    }

    internal static class Gateway
    {
        public const string AuthenticationFailed = "User authentication failed due to invalid authentication values.";
        public const string NotFound = "The record cannot be found.";

        private static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private static readonly Random random = new Random();
        private static long lastId = 40000000;

        /// <summary>The account of that environment and login, or null when a credential is empty.</summary>
        public static Account Open(Environment environment, string login, string key)
        {
            if (String.IsNullOrEmpty(login) || String.IsNullOrEmpty(key))
            {
                return null;
            }
            lock (accounts)
            {
                Account account;
                string name = environment.Name + "/" + login;
                if (!accounts.TryGetValue(name, out account))
                {
                    account = new Account();
                    accounts.Add(name, account);
                }
                return account;
            }
        }

        public static string NewId()
        {
            lock (accounts)
            {
                return (++lastId).ToString();
            }
        }

        public static string NewAuthorizationCode()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789";
            lock (random)
            {
                return new string(Enumerable.Range(0, 6).Select(i => letters[random.Next(letters.Length)]).ToArray());
            }
        }

        public static bool PassesLuhn(string number)
        {
            if (String.IsNullOrEmpty(number) || !number.All(Char.IsDigit))
            {
                return false;
            }
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                }
                sum += digit;
            }
            return sum % 10 == 0;
        }

        public static bool IsExpired(int year, int month)
        {
            DateTime now = DateTime.Now;
            return month < 1 || month > 12 || year < now.Year || (year == now.Year && month < now.Month);
        }
    }
}
