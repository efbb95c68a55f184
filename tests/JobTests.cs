using System;
using CreditCardProcessing_Plugin;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Tests
{
    /// <summary>One short test a job, through the plug-ins as the host runs them.</summary>
    public class JobTests
    {
        /// <summary>
        /// Stored card values are decrypted with this phrase, so it has to match the one the
        /// plug-ins encrypt with; any other phrase makes StringCipher.Decrypt throw, as CipherTests
        /// shows.
        /// </summary>
        private const string Passphrase = "YOUR_PASSPHRASE";

        [Fact]
        public void J1_TheSavedGatewayStaysTheOnlyDefault()
        {
            var org = new Org();
            // Both records start as defaults and old is created first; only saved gets the Create
            // run, so the plug-in is expected to clear every other default rather than the record
            // it ran on.
            Guid old = org.Create("mtccc_authorization", "mtccc_defaultauthorization", true);
            Guid saved = org.Create("mtccc_authorization", "mtccc_defaultauthorization", true);

            org.Run(new AuthorizationDefault(), "Create", "mtccc_authorization", saved);

            Assert.False(org.Get("mtccc_authorization", old).GetAttributeValue<bool>("mtccc_defaultauthorization"));
            Assert.True(org.Get("mtccc_authorization", saved).GetAttributeValue<bool>("mtccc_defaultauthorization"));
        }

        [Fact]
        public void J2_AuthorizeNetCardIsSavedAsEncryptedProfileIds()
        {
            var org = new Org();
            // The dashes are expected to be gone before encryption, since the decrypted number
            // below has none; the token is two encrypted parts joined by '$' that must decrypt to
            // different values.
            Guid card = org.SaveCard(org.AuthorizeNetGateway(), "4111-1111-1111-1111");

            string[] token = org.Text("mtccc_creditcard", card, "mtccc_encryptedtoken").Split('$');
            Assert.Equal(2, token.Length);
            Assert.NotEqual(StringCipher.Decrypt(token[0], Passphrase), StringCipher.Decrypt(token[1], Passphrase));
            Assert.Equal("4111111111111111", StringCipher.Decrypt(org.Text("mtccc_creditcard", card, "mtccc_creditcardencrypt"), Passphrase));
            // mtccc_name goes in as the raw number and is expected back as XXXX followed by its
            // last four digits.
            Assert.Equal("XXXX1111", org.Text("mtccc_creditcard", card, "mtccc_name"));
            Assert.Equal("Ada Card saved with Authorize.Net successfully", org.Text("mtccc_creditcard", card, "mtccc_creditcardstatus"));

            // A null first name is stored but dropped when the stub reads the record back, so the
            // plug-in sees it as absent; the card must still get its token.
            Guid unnamed = org.SaveCard(org.AuthorizeNetGateway(), "4111111111111111", firstName: null);
            Assert.True(org.Get("mtccc_creditcard", unnamed).Contains("mtccc_encryptedtoken"));
        }

        [Fact]
        public void J3_PayPalCardIsSavedAsEncryptedNumberAndExpiry()
        {
            var org = new Org();
            Guid card = org.SaveCard(org.PayPalGateway(), "4111 1111 1111 1111");

            string[] token = org.Text("mtccc_creditcard", card, "mtccc_encryptedtoken").Split('$');
            // The second and third parts come from SaveCard's default expiry month and year; the
            // spaces in the number are expected to be stripped like dashes.
            Assert.Equal(new[] { "4111111111111111", "12", "2030" }, Array.ConvertAll(token, part => StringCipher.Decrypt(part, Passphrase)));
            Assert.Equal("XXXX1111", org.Text("mtccc_creditcard", card, "mtccc_name"));

            // A Thai server reads dates day first, in Buddhist years.
            Guid savedInThailand = Org.InCulture("th-TH", () => org.SaveCard(org.PayPalGateway(), "4111111111111111"));
            // Only the token's presence is checked for the card saved under the Thai culture; its
            // parts are not decrypted.
            Assert.True(org.Get("mtccc_creditcard", savedInThailand).Contains("mtccc_encryptedtoken"));
            Guid unnamed = org.SaveCard(org.PayPalGateway(), "4111111111111111", firstName: null);
            Assert.True(org.Get("mtccc_creditcard", unnamed).Contains("mtccc_encryptedtoken"));
        }

        [Fact]
        public void J4_AuthorizeNetChargeIsAuthorizedOnTheStoredProfile()
        {
            var org = new Org();
            // The 25.50 charge is made without capture, so it is only authorized and the record
            // stays active, statecode 0.
            Guid charge = org.Charge(org.SaveCard(org.AuthorizeNetGateway(), "4111111111111111"), 25.50m);

            Entity record = org.Get("mtccc_creditcardtransaction", charge);
            Assert.False(String.IsNullOrEmpty(record.GetAttributeValue<string>("mtccc_transactionid")));
            Assert.Equal("This transaction has been approved.", record.GetAttributeValue<string>("mtccc_transactionresult"));
            Assert.True(record.Contains("mtccc_transactiondate"));
            // The gateway's authorization code is expected to be exactly six characters.
            Assert.Equal(6, record.GetAttributeValue<string>("mtccc_authorizationid").Length);
            Assert.Equal("Ada XXXX1111", record.GetAttributeValue<string>("mtccc_name"));
            Assert.Equal("Authorized/Pending Capture", record.GetAttributeValue<string>("mtccc_authorizetransactionstatus"));
            Assert.Equal(0, org.State("mtccc_creditcardtransaction", charge));
        }

        [Fact]
        public void J4_CapturedChargeIsDeactivated()
        {
            var org = new Org();
            // With mtccc_capture set to option 1 the charge is captured at once, and the record is
            // expected to become inactive, statecode 1.
            Guid charge = org.Charge(org.SaveCard(org.AuthorizeNetGateway(), "4111111111111111"), 25.50m, capture: true);

            Assert.Equal("Captured/Pending Settlement", org.Text("mtccc_creditcardtransaction", charge, "mtccc_authorizetransactionstatus"));
            Assert.Equal(1, org.State("mtccc_creditcardtransaction", charge));
        }

        [Fact]
        public void J5_PayPalChargeIsApproved()
        {
            var org = new Org();
            Guid charge = org.Charge(org.SaveCard(org.PayPalGateway(), "4111111111111111"), 25.50m);

            Entity record = org.Get("mtccc_creditcardtransaction", charge);
            Assert.False(String.IsNullOrEmpty(record.GetAttributeValue<string>("mtccc_transactionid")));
            Assert.Equal("This transaction has been approved with Paypal.", record.GetAttributeValue<string>("mtccc_transactionresult"));
            Assert.True(record.Contains("mtccc_transactiondate"));
            Assert.Equal("Ada XXXX1111", record.GetAttributeValue<string>("mtccc_name"));

            // A German server writes 25,50; PayPal takes only 25.50.
            Guid chargedInGermany = Org.InCulture("de-DE", () => org.Charge(org.SaveCard(org.PayPalGateway(), "4111111111111111"), 25.50m));
            Assert.Equal("This transaction has been approved with Paypal.", org.Text("mtccc_creditcardtransaction", chargedInGermany, "mtccc_transactionresult"));
        }

        [Fact]
        public void J6_AuthorizeNetRefundIsNamedAfterItsTransactionAndClosesBoth()
        {
            var org = new Org();
            Guid card = org.SaveCard(org.AuthorizeNetGateway(), "4111111111111111");
            Guid charge = org.Charge(card, 25.50m, capture: true);

            // Only 10 of the captured 25.50 is refunded, yet the charge must still reach the
            // status that AssertRefunded checks.
            Guid refund = org.Refund(card, charge, 10m);

            AssertRefunded(org, charge, refund);
        }

        [Fact]
        public void J7_PayPalRefundIsNamedAfterItsTransactionAndClosesBoth()
        {
            var org = new Org();
            Guid card = org.SaveCard(org.PayPalGateway(), "4111111111111111");
            Guid charge = org.Charge(card, 25.50m);

            Guid refund = org.Refund(card, charge, 25.50m);

            AssertRefunded(org, charge, refund);
        }

        [Fact]
        public void J8_SubscriptionIsCreatedAndItsIdStored()
        {
            var org = new Org();
            // The spaced card number must not stop the subscription from being created.
            Guid billing = org.Subscribe(org.SaveCard(org.AuthorizeNetGateway(), "4111 1111 1111 1111"));

            // The attribute name is spelled as the entity defines it; any non-empty id passes.
            Assert.False(String.IsNullOrEmpty(org.Text("mtccc_recurringbilling", billing, "mtccc_subcriptionid")));
            Assert.Equal("Monthly", org.Text("mtccc_recurringbilling", billing, "mtccc_name"));
        }

        [Fact]
        public void J9_UpdateCancelsTheLiveSubscriptionAndDeactivatesTheRecord()
        {
            var org = new Org();
            // live: true sets mtccc_connectiontype on the gateway; the Update run of
            // RecurringBilling on the active subscription is expected to cancel it.
            Guid billing = org.Subscribe(org.SaveCard(org.AuthorizeNetGateway(live: true), "4111111111111111"));

            org.Run(new RecurringBilling(), "Update", "mtccc_recurringbilling", billing);

            // Trace holds only what the most recent Run printed.
            Assert.Contains("ARBCancelSubscriptionResponse: Ok", org.Trace);
            Assert.Equal(1, org.State("mtccc_recurringbilling", billing));
            // After the cancel, the record must be inactive, with statecode 1 and statuscode 2.
            Assert.Equal(2, org.Get("mtccc_recurringbilling", billing).GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        [Fact]
        public void J10_UpdateReachesTheLiveSubscriptionUntilItIsCancelled()
        {
            var org = new Org();
            Guid billing = org.Subscribe(org.SaveCard(org.AuthorizeNetGateway(live: true), "4111111111111111"));

            org.Run(new UpdateRecurringBilling(), "Update", "mtccc_recurringbilling", billing);
            Assert.Contains("ARBUpdateSubscriptionResponse: Ok", org.Trace);

            // Cancelling through RecurringBilling makes the next UpdateRecurringBilling throw,
            // with the gateway's refusal as the exception message.
            org.Run(new RecurringBilling(), "Update", "mtccc_recurringbilling", billing);
            var refusal = Assert.Throws<InvalidPluginExecutionException>(() => org.Run(new UpdateRecurringBilling(), "Update", "mtccc_recurringbilling", billing));
            Assert.Equal("Subscriptions that are canceled cannot be updated.", refusal.Message);
        }

        [Fact]
        public void J10_BillingWithNoCardIsSavedWithoutAGatewayCall()
        {
            var org = new Org();
            // The record is created directly, with no card and no RecurringBilling run, so there
            // is no subscription for the update to reach.
            Guid billing = org.Create("mtccc_recurringbilling", "mtccc_subcriptionname", "Monthly");

            org.Run(new UpdateRecurringBilling(), "Update", "mtccc_recurringbilling", billing);

            // The request name's absence from the trace is taken as proof that no gateway call was
            // made.
            Assert.DoesNotContain("ARBUpdateSubscription", org.Trace);
        }

        [Fact]
        public void J11_TransactionNumbersCountUpWithTheirPrefix()
        {
            var org = new Org();
            var plugin = new CreditCardTransaction();

            // No mtccc_autonumber record exists here, yet numbering starts at 1 and the second
            // call gives 2, so each call must advance a counter that survives between calls.
            Assert.Equal("CCPMT-000000001", plugin.GetAutoTranNumber(org.Service));
            Assert.Equal("CCPMT-000000002", plugin.GetAutoTranNumber(org.Service));
        }

        [Fact]
        public void J11_NumbersArePaddedToNineDigits()
        {
            var org = new Org();
            // A current value of 12 is expected to come out as 12 itself, zero-padded to nine
            // digits after the prefix and a dash: CCPMT-000000012.
            org.Create("mtccc_autonumber", "mtccc_name", "mtccc_creditcardtransaction", "mtccc_autonumberenabled", "yes", "mtccc_prefix", "CCPMT", "mtccc_startingvalue", 0, "mtccc_currentvalue", 12);

            Assert.Equal("CCPMT-000000012", new CreditCardTransaction().GetAutoTranNumber(org.Service));
        }

        [Fact]
        public void J12_GatewayLookupReturnsTheFirstActiveRecordOfThatGateway()
        {
            var org = new Org();
            Guid inactive = org.AuthorizeNetGateway();
            // SetStateRequest is one of the two requests the stub's Execute serves; state 1 with
            // status 2 makes this Authorize.Net record inactive.
            org.Service.Execute(new SetStateRequest { EntityMoniker = new EntityReference("mtccc_authorization", inactive), State = new OptionSetValue(1), Status = new OptionSetValue(2) });
            // The PayPal record (option 621260001) is active but of the other gateway, so a lookup
            // for 621260000 must still return null.
            org.PayPalGateway();

            Assert.Null(new CreditCardTransaction().GetAPILogin(621260000, org.Service));
            Assert.Null(new CreditCardValidate().GetAPILogin(621260000, org.Service));

            Guid active = org.AuthorizeNetGateway();
            // Both lookups must return the active record even though the inactive one was created
            // first.
            Assert.Equal(active, new CreditCardTransaction().GetAPILogin(621260000, org.Service).Id);
            Assert.Equal(active, new CreditCardValidate().GetAPILogin(621260000, org.Service).Id);
        }

        /// <summary>
        /// A refund passes when its name is non-empty and differs from the charge's gateway
        /// transaction id, when the refund record is inactive (statecode 1), and when the charge
        /// has statuscode 621260002.
        /// </summary>
        private static void AssertRefunded(Org org, Guid charge, Guid refund)
        {
            string name = org.Text("mtccc_refund", refund, "mtccc_name");
            Assert.False(String.IsNullOrEmpty(name));
            Assert.NotEqual(org.Text("mtccc_creditcardtransaction", charge, "mtccc_transactionid"), name);
            Assert.Equal(1, org.State("mtccc_refund", refund));
            Assert.Equal(621260002, org.Get("mtccc_creditcardtransaction", charge).GetAttributeValue<OptionSetValue>("statuscode").Value);
        }
    }
}
