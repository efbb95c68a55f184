/*
 * Checks that StringCipher round-trips a card number only under its own passphrase, and that any
 * other passphrase makes Decrypt throw InvalidPluginExecutionException instead of returning text.
 */
using CreditCardProcessing_Plugin;
using Xunit;

namespace Tests
{
    public class CipherTests
    {
        [Fact]
        public void EncryptThenDecryptGivesBackTheTextOnlyWithTheSamePassphrase()
        {
            string cipherText = StringCipher.Encrypt("4111111111111111", "first passphrase");

            Assert.NotEqual("4111111111111111", cipherText);
            Assert.Equal("4111111111111111", StringCipher.Decrypt(cipherText, "first passphrase"));
            Assert.Throws<Microsoft.Xrm.Sdk.InvalidPluginExecutionException>(() => StringCipher.Decrypt(cipherText, "other passphrase"));
        }
    }
}
