/*
 * Encrypts and decrypts strings with RijndaelManaged in CBC mode. The 256-bit key is derived from
 * the passphrase by PasswordDeriveBytes without salt, and one constant 16-byte initialization
 * vector is used. Encrypt returns Base64 and Decrypt accepts that Base64, so a string round-trips
 * when the same passphrase is used. Because the key and vector are fixed for a given passphrase,
 * equal inputs always give equal ciphertexts. All failures surface as
 * InvalidPluginExecutionException carrying the original message.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace CreditCardProcessing_Plugin
{
    public static class StringCipher
    {

        /// <summary>
        /// Sixteen characters give the 16 bytes that CBC needs for Rijndael's default 128-bit
        /// block. Changing this value makes every stored ciphertext undecryptable.
        /// </summary>
        private const string initVector = "tu89geji340t89u2";

        // This constant is used to determine the keysize of the encryption algorithm.
        private const int keysize = 256;
        //Encrypt
        public static string Encrypt(string plainText, string passPhrase)
        {
            try
            {
                byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
                {
                    // Derives 32 bytes of key material, and the same passphrase always derives the
                    // same bytes, which lets Decrypt rebuild the key.
                    byte[] keyBytes = password.GetBytes(keysize / 8);
                    using (RijndaelManaged symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.Mode = CipherMode.CBC;
                        ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
                        using (MemoryStream memoryStream = new MemoryStream())
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            byte[] cipherTextBytes;
                            try
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the padded last block, so the ciphertext
                                // length is the plaintext byte count rounded up to the next
                                // multiple of 16, always adding at least one byte. For example, a
                                // 16-digit number gives 32 bytes, which is 44 Base64 characters.
                                cryptoStream.FlushFinalBlock();
                                cipherTextBytes = memoryStream.ToArray();
                            }

                            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex_StringCipher)
                            {
                                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
                            }
                            catch (Exception ex_StringCipher)
                            {
                                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
                            }
                            finally
                            {
                                memoryStream.Close();
                                cryptoStream.Close();
                            }

                            return Convert.ToBase64String(cipherTextBytes);
                        }
                    }
                }

            }
            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex_StringCipher)
            {
                // A null plainText or passPhrase fails inside the try as well and is wrapped in
                // the same exception type.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
            }
            catch (Exception ex_StringCipher)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
            }
        }
        //Decrypt
        public static string Decrypt(string cipherText, string passPhrase)
        {
            try
            {
                // ASCII and UTF-8 yield identical bytes for this vector's plain letters and
                // digits, so Encrypt and Decrypt use the same IV.
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
                byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
                using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
                {
                    byte[] keyBytes = password.GetBytes(keysize / 8);
                    using (RijndaelManaged symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.Mode = CipherMode.CBC;
                        ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
                        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            // Padding only adds bytes, so a buffer the size of the ciphertext
                            // always holds the plaintext; decryptedByteCount marks how much of it
                            // is real.
                            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                            int decryptedByteCount;

                            try
                            {
                                // A wrong passphrase or altered ciphertext normally fails here on
                                // the padding check and is rethrown as
                                // InvalidPluginExecutionException.
                                decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                            }

                            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex_StringCipher)
                            {
                                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
                            }
                            catch (Exception ex_StringCipher)
                            {
                                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
                            }
                            finally
                            {
                                memoryStream.Close();
                                cryptoStream.Close();
                            }
                            // Only the bytes actually read are decoded, so the unused tail of the
                            // buffer never reaches the result.
                            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                        }
                    }
                }
            }
            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex_StringCipher)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
            }
            catch (Exception ex_StringCipher)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex_StringCipher.Message);
            }
        }
    }
}
