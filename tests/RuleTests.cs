using System;
using CreditCardProcessing_Plugin;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        private const string LicenceRefusal = "Not a valid license key , please contact LANTEBEX.";

        [Fact]
        public void PlugInsRefuseWithoutAValidLicensingRecord()
        {
            // Both cases must refuse: no licensing record at all, and a record that exists but is
            // marked invalid.
            foreach (bool recordExists in new[] { false, true })
            {
                var org = new Org(licensed: false);
                if (recordExists)
                {
                    org.Create("lantebex_licensing", "lantebex_name", "LANTEBEXCreditCardProcessing", "lantebex_isvalid", false);
                }
                Guid card = org.Create("mtccc_creditcard", "mtccc_name", "4111111111111111");
                Assert.Equal(LicenceRefusal, Assert.Throws<InvalidPluginExecutionException>(() => org.Run(new AuthorizationDefault(), "Create", "mtccc_authorization", Guid.NewGuid())).Message);
                Assert.Equal(LicenceRefusal, Assert.Throws<InvalidPluginExecutionException>(() => org.Run(new CreditCardValidate(), "Create", "mtccc_creditcard", card)).Message);
                Assert.Equal(LicenceRefusal, Assert.Throws<InvalidPluginExecutionException>(() => org.Run(new CreditCardTransaction(), "Create", "mtccc_creditcardtransaction", Guid.NewGuid())).Message);
                Assert.Equal(LicenceRefusal, Assert.Throws<InvalidPluginExecutionException>(() => org.Run(new RecurringBilling(), "Create", "mtccc_recurringbilling", Guid.NewGuid())).Message);
                // The card's name is unchanged, so the refusing plug-ins ran before any change to
                // the card.
                Assert.Equal("4111111111111111", org.Text("mtccc_creditcard", card, "mtccc_name"));
            }
        }

        [Fact]
        public void RefundWithoutAValidLicenceReturnsWithoutAChange()
        {
            var org = new Org();
            Guid card = org.SaveCard(org.AuthorizeNetGateway(), "4111111111111111");
            Guid charge = org.Charge(card, 25.50m, capture: true);
            // The licence is revoked only after the card and charge exist, so the refund is the
            // only step that sees it invalid.
            org.Service.Update(new Entity("lantebex_licensing", LastOf(org, "lantebex_licensing")) { ["lantebex_isvalid"] = false });

            Guid refund = org.Refund(card, charge, 10m);

            // No name is written, which shows the refund plug-in returned early instead of
            // throwing.
            Assert.False(org.Get("mtccc_refund", refund).Contains("mtccc_name"));
            AssertOpen(org, charge, refund);
        }

        [Fact]
        public void UpdateRecurringBillingAsksForItsOwnLicensingRecord()
        {
            var org = new Org(licensed: false);
            // This record is valid under the name the other plug-ins look up, yet this plug-in
            // still refuses with its own message, so it reads a different record.
            org.Create("lantebex_licensing", "lantebex_name", "LANTEBEXCreditCardProcessing", "lantebex_isvalid", true);

            var refusal = Assert.Throws<InvalidPluginExecutionException>(() => org.Run(new UpdateRecurringBilling(), "Update", "mtccc_recurringbilling", Guid.NewGuid()));

            Assert.Equal("Not a valid license key , please contact Fabrikam.", refusal.Message);
        }

        [Fact]
        public void PlugInsRunDeeperThanTheirLimitDoNothing()
        {
            // Without a licence each would refuse, so none throwing means each returned first.
            var org = new Org(licensed: false);

            // Each plug-in has its own depth limit. Lowering one of these depths may let that call
            // reach the licence check and throw.
            org.Run(new AuthorizationDefault(), "Create", "mtccc_authorization", Guid.NewGuid(), depth: 2);
            org.Run(new CreditCardValidate(), "Create", "mtccc_creditcard", Guid.NewGuid(), depth: 3);
            org.Run(new CreditCardTransaction(), "Create", "mtccc_creditcardtransaction", Guid.NewGuid(), depth: 5);
            org.Run(new RefundTransaction(), "Create", "mtccc_refund", Guid.NewGuid(), depth: 2);
            org.Run(new RecurringBilling(), "Create", "mtccc_recurringbilling", Guid.NewGuid(), depth: 2);
            org.Run(new UpdateRecurringBilling(), "Update", "mtccc_recurringbilling", Guid.NewGuid(), depth: 2);
        }

        [Fact]
        public void CardOwnedByTheGatewaysExceptionUserIsRefusedAndNotSent()
        {
            var org = new Org();
            Guid gateway = org.AuthorizeNetGateway();
            // Making the caller the gateway's exception user is what triggers the refusal.
            org.Service.Update(new Entity("mtccc_authorization", gateway) { ["mtccc_exceptionuser"] = new EntityReference("systemuser", Org.Caller) });

            var refusal = Assert.Throws<InvalidPluginExecutionException>(() => org.SaveCard(gateway, "4111111111111111"));

            Assert.Equal("Unauthorized access", refusal.Message);
            // No token is stored, so the card never reached the gateway.
            Assert.False(org.Get("mtccc_creditcard", LastOf(org, "mtccc_creditcard")).Contains("mtccc_encryptedtoken"));
        }

        [Fact]
        public void DeclinedChargeKeepsTheGatewaysMessageAndDeactivatesTheCard()
        {
            var org = new Org();
            Guid card = org.SaveCard(org.AuthorizeNetGateway(), "4111111111111112");

            Guid charge = org.Charge(card, 25.50m);

            Assert.Equal("The credit card number is invalid.", org.Text("mtccc_creditcardtransaction", charge, "mtccc_transactionresult"));
            // A declined charge leaves the card in state 1.
            Assert.Equal(1, org.State("mtccc_creditcard", card));
        }

        [Fact]
        public void RefundAboveWhatIsLeftIsRefusedAndClosesNothing()
        {
            var org = new Org();
            Guid card = org.SaveCard(org.AuthorizeNetGateway(), "4111111111111111");
            Guid charge = org.Charge(card, 20m, capture: true);

            var refusal = Assert.Throws<InvalidPluginExecutionException>(() => org.Refund(card, charge, 25m));

            Assert.Equal("The sum of credits against the referenced transaction would exceed original debit amount.", refusal.Message);
            // The refund record is still created before the refusal, and it must stay active.
            AssertOpen(org, charge, LastOf(org, "mtccc_refund"));
        }

        [Fact]
        public void PayPalFailureIsStoredAsTheTransactionResult()
        {
            var org = new Org();
            Guid charge = org.Charge(org.SaveCard(org.PayPalGateway(), "4111111111111112"), 25.50m);

            Assert.Contains("valid credit card number", org.Text("mtccc_creditcardtransaction", charge, "mtccc_transactionresult"));
            // A failed charge stores no transaction id, only the message.
            Assert.Equal("", org.Text("mtccc_creditcardtransaction", charge, "mtccc_transactionid"));
        }

        [Fact]
        public void ExpiredPayPalCardIsRefused()
        {
            var org = new Org();

            var refusal = Assert.Throws<InvalidPluginExecutionException>(() => org.SaveCard(org.PayPalGateway(), "4111111111111111", year: 2020));

            Assert.Equal("The credit card expiration date is expired.", refusal.Message);
            Assert.False(org.Get("mtccc_creditcard", LastOf(org, "mtccc_creditcard")).Contains("mtccc_encryptedtoken"));
        }

        [Fact]
        public void PayPalRequestEncodesValuesAndSendsTheRefundedPayment()
        {
            var request = new PayPalGatewayRequest { FirstName = "Ada & Co=1", Method = "RefundTransaction", TransactionID = "9AB" };

            string body = request.ToList();

            // Spaces, '&' and '=' are percent-encoded so a value cannot split or add fields in the
            // body.
            Assert.Contains("&FIRSTNAME=Ada%20%26%20Co%3D1&", body);
            Assert.Contains("&TRANSACTIONID=9AB&", body);
            // The RefundTransaction method adds a full refund type as the last field.
            Assert.EndsWith("&REFUNDTYPE=Full", body);
        }

        [Fact]
        public void PayPalResponseWithAnUnknownAckLeavesEveryFieldEmpty()
        {
            // Because the ACK value is unrecognised, every field stays empty even though the body
            // carries them.
            var response = new PaypalGatewayResponse("ACK=Pending&TRANSACTIONID=9AB&TIMESTAMP=2026%2d12%2d13T10%3a00%3a00Z&L_LONGMESSAGE0=x");

            Assert.Equal(new[] { "", "", "", "" }, new[] { response.ACK, response.TransactionID, response.TransactionDate, response.Message });
        }

        // The refund stays active and the captured charge keeps its captured status.
        private static void AssertOpen(Org org, Guid charge, Guid refund)
        {
            Assert.Equal(0, org.State("mtccc_refund", refund));
            // Status code 2 marks the charge as captured.
            Assert.Equal(2, org.Get("mtccc_creditcardtransaction", charge).GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        /// <summary>
        /// This is the newest record only if Records keeps insertion order. It returns Guid.Empty
        /// when no record of that entity exists.
        /// </summary>
        private static Guid LastOf(Org org, string entity)
        {
            Guid last = Guid.Empty;
            foreach (Entity record in org.Service.Records)
            {
                if (record.LogicalName == entity)
                {
                    last = record.Id;
                }
            }
            return last;
        }
    }
}
