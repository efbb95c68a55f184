using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CreditCardProcessing_Plugin;
using Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PayPalNvp;
using Xunit;

// The tests read what the plug-ins trace from the console, and PAYPAL_NVP_URL is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One test's own organization in stubs/Crm, licensed unless asked otherwise, with its own
    /// gateway login, and the plug-in runs the host would make on it.
    /// </summary>
    internal class Org
    {
        /// <summary>
        /// Every Org's records are owned by, and every plug-in run acts as, this one user id.
        /// </summary>
        public static readonly Guid Caller = Guid.NewGuid();
        /// <summary>
        /// Started by the first PayPalGateway call and never stopped, so its ledger of paid and
        /// refunded transactions spans every test in the process.
        /// </summary>
        private static NvpServer payPal;
        public readonly OrganizationService Service = new OrganizationService(Caller);
        /// <summary>
        /// A fresh login for each Org, written onto every gateway record that this Org creates.
        /// </summary>
        private readonly string _login = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Unless licensed is false, two licensing records marked valid exist before anything else
        /// is created.
        /// </summary>
        public Org(bool licensed = true)
        {
            if (licensed)
            {
                Create("lantebex_licensing", "lantebex_name", "LANTEBEXCreditCardProcessing", "lantebex_isvalid", true);
                Create("mtc_licensing", "mtc_name", "MTCCreditCardProcessing", "mtc_isvalid", true);
            }
        }

        public string Trace { get; private set; }

        /// <summary>
        /// pairs alternates attribute names and values: Create("x", "a", 1, "b", true) sets a to 1
        /// and b to true. An odd count throws IndexOutOfRangeException on the last name, and a null
        /// value is stored but left out when the record is read back.
        /// </summary>
        public Guid Create(string entity, params object[] pairs)
        {
            var record = new Entity(entity);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                record[(string)pairs[i]] = pairs[i + 1];
            }
            return Service.Create(record);
        }

        public Entity Get(string entity, Guid id)
        {
            return Service.Retrieve(entity, id, new ColumnSet(true));
        }

        public string Text(string entity, Guid id, string attribute)
        {
            // Null when the attribute is absent.
            return Get(entity, id).GetAttributeValue<string>(attribute);
        }

        public int State(string entity, Guid id)
        {
            return Get(entity, id).GetAttributeValue<OptionSetValue>("statecode").Value;
        }

        /// <summary>Runs the plug-in as the host does after that message on the record.</summary>
        public void Run(IPlugin plugin, string message, string entity, Guid id, int depth = 1)
        {
            var traced = new StringWriter();
            TextWriter console = Console.Out;
            // TracingService writes with Console.WriteLine, so redirecting Console.Out here
            // captures every line the plug-in traces.
            Console.SetOut(traced);
            try
            {
                // The target carries only the logical name and id, so the plug-in must read any
                // attributes through the service; depth is 1 unless given.
                plugin.Execute(new ServiceProvider(Service, new PluginContext(Caller, message, new Entity(entity, id)) { Depth = depth }));
            }
            finally
            {
                // This also runs when the plug-in throws, so the console is restored and Trace
                // keeps what was printed up to the throw; each Run replaces the previous Trace.
                Console.SetOut(console);
                Trace = traced.ToString();
            }
        }

        public Guid AuthorizeNetGateway(bool live = false)
        {
            // Option 621260000 marks an Authorize.Net gateway; live goes into
            // mtccc_connectiontype.
            return Create("mtccc_authorization", "mtccc_paymentgateway", new OptionSetValue(621260000), "mtccc_apilogin", _login, "mtccc_apitransactionkey", "key", "mtccc_connectiontype", live);
        }

        /// <summary>A PayPal gateway record, with the stand-in NVP server started on 127.0.0.1.</summary>
        public Guid PayPalGateway()
        {
            if (payPal == null)
            {
                // Listening on port 0 makes the system pick a free port, which is read and then
                // released so the NVP server can bind it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                payPal = new NvpServer(port);
                // The variable is set only along with the server, so it keeps pointing at that
                // port for the rest of the process.
                System.Environment.SetEnvironmentVariable("PAYPAL_NVP_URL", "http://127.0.0.1:" + port + "/");
            }
            return Create("mtccc_authorization", "mtccc_paymentgateway", new OptionSetValue(621260001), "mtccc_username", _login, "mtccc_password", "pwd", "mtccc_signature", "sig");
        }

        /// <summary>Runs the steps as a server whose culture is the one named.</summary>
        public static T InCulture<T>(string name, Func<T> steps)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Only the formatting culture changes; the finally block restores it even if the steps
            // throw, so later tests are unaffected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                return steps();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public Guid SaveCard(Guid gateway, string number, int year = 2030, string firstName = "Ada")
        {
            // The raw number goes into mtccc_name for CreditCardValidate to process on Create; the
            // expiry month is 12 unless changed.
            Guid card = Create("mtccc_creditcard", "mtccc_paymentgateway", new EntityReference("mtccc_authorization", gateway), "mtccc_name", number,
                "mtccc_expmonth", 12, "mtccc_expyear", year, "mtccc_cardcode", "123", "mtccc_billtofirstname", firstName, "mtccc_lastname", "Lovelace");
            Run(new CreditCardValidate(), "Create", "mtccc_creditcard", card);
            return card;
        }

        public Guid Charge(Guid card, decimal amount, bool capture = false)
        {
            // The regarding contact is named "Ada " and capture becomes option 1 or 0; the stub
            // stores the Money amount rounded to four places.
            Guid charge = Create("mtccc_creditcardtransaction", "mtccc_creditcard", new EntityReference("mtccc_creditcard", card), "mtccc_name", "charge",
                "mtccc_regarding", new EntityReference("contact", Guid.NewGuid()) { Name = "Ada " }, "mtccc_amount", new Money(amount), "mtccc_capture", new OptionSetValue(capture ? 1 : 0));
            Run(new CreditCardTransaction(), "Create", "mtccc_creditcardtransaction", charge);
            return charge;
        }

        public Guid Refund(Guid card, Guid charge, decimal amount)
        {
            // The refund links to the card and the charge, and to a fresh contact id that has no
            // record in this organization.
            Guid refund = Create("mtccc_refund", "mtccc_creditcard", new EntityReference("mtccc_creditcard", card), "mtccc_transaction", new EntityReference("mtccc_creditcardtransaction", charge),
                "mtccc_contact", new EntityReference("contact", Guid.NewGuid()), "mtccc_refundamount", new Money(amount));
            Run(new RefundTransaction(), "Create", "mtccc_refund", refund);
            return refund;
        }

        public Guid Subscribe(Guid card)
        {
            // The subscription has fixed values: it is named Monthly, pays 9.99 at interval 1 for
            // 12 occurrences and is tied to the given card.
            Guid billing = Create("mtccc_recurringbilling", "mtccc_creditcarddetails", new EntityReference("mtccc_creditcard", card), "mtccc_subcriptionname", "Monthly",
                "mtccc_subscriptiontype", new OptionSetValue(2), "mtccc_subscriptioninterval", 1, "mtccc_customeremail", "ada@example.com",
                "mtccc_paymentamount", new Money(9.99m), "mtccc_subcriptionstartdate", new DateTime(2027, 1, 1), "mtccc_totaloccurrences", 12);
            Run(new RecurringBilling(), "Create", "mtccc_recurringbilling", billing);
            return billing;
        }
    }
}
