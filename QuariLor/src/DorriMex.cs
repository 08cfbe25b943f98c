/*
 * Encrypts and decrypts strings with Triple DES and exchanges the results as Base64 text. The key
 * is kept in a file: ObtainCryptKey loads it when the file exists, or else generates one and
 * writes it, so that later runs reuse the same key. Encrypt3DES makes a fresh IV on every call and
 * returns it Base64-encoded, and Decrypt3DES needs that same IV together with the ciphertext.
 * Failures are logged through DB.Logging and reported as an empty string rather than thrown.
 * LegacyDecrypt3DES goes through the same core routine but supplies a fixed key and IV instead of
 * the stored key.
 */
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Forms;
using System;

namespace QuariLor
{
    public static class DorriMex
    {
        /// <summary>
        /// Used only to turn the two fixed legacy strings below into bytes when the type is
        /// initialized.
        /// </summary>
        private static ASCIIEncoding ascii = new ASCIIEncoding();
        /// <summary>
        /// If a fixed value has a length that TripleDES rejects, setting it throws inside
        /// Decrypt3DES_Core, which logs the error and returns an empty string.
        /// </summary>
        private static byte[] legacySFKey = ascii.GetBytes("LEGACY_KEY_PLACEHOLDER__");
        private static byte[] legacySFIV = ascii.GetBytes("LEGACYIV");
        private static string CryptBytesFileName = "UserAgentEncryptionBytes.bin";

        private static string CalculateCryptBytesFilePath()
        {
            // ObtainCryptKey and its error message both call this, so they always name the same
            // file.
            return "C:\\" + CryptBytesFileName;
        }

        /// <summary>
        /// Fills populateMe.Key and returns true, or logs the error and returns false; callers must
        /// check the result before they use the provider.
        /// </summary>
        private static bool ObtainCryptKey(TripleDESCryptoServiceProvider populateMe)
        {
            // This function returns the cryptographic key used in encrypting passwords if it has already been generated. If it has not been generated yet, it will generate the key.

            try
            {
                // We return the key stored in the file if it exists, and generate a new key if it doesn't, while also giving the file read-write priviledges.
                // This prevents new and random keys from being generated every time the program runs.
                string CryptBytesFilePath = CalculateCryptBytesFilePath();
                if (File.Exists(CryptBytesFilePath))
                {
                    // The file's bytes become the key unchanged; a length TripleDES rejects, or a
                    // weak key, throws here and the catch turns it into false.
                    populateMe.Key = File.ReadAllBytes(CryptBytesFilePath);
                    return true;
                }
                else
                {
                    populateMe.GenerateKey();                 
                    // Creating the file and releasing its handle first gives
                    // DB.PlaceDefaultDBFilePermissions an existing file to act on before the key
                    // is written into it.
                    File.Create(CryptBytesFilePath).Close();

                    DB.PlaceDefaultDBFilePermissions(CryptBytesFilePath);

                    File.WriteAllBytes(CryptBytesFilePath, populateMe.Key);
                    return true;
                }
            }
            catch (Exception ex)// if an unexpected error occured while getting the encryption key. i.e. no read-write priviledges for the file
            {
                // The catch covers both branches, so a failure after File.Create can leave the
                // file in place; the next call then takes the read branch with whatever the file
                // holds.
                DB.Logging(LoggingSeverity.error, String.Format("[0102] - An error occured while fetching encryption bytes from '{0}': {1}.", CalculateCryptBytesFilePath(), ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Returns a Base64 encoded string of the encrypted data.
        /// IV will be stored at the parameter 'ivBytesAsBase64Out'.
        /// </summary>
        public static string Encrypt3DES(string OriginalString, out string ivBytesAsBase64Out)
        {
            // Set first so that the out value is defined on every failure path.
            ivBytesAsBase64Out = "";
            try
            {
                using (TripleDESCryptoServiceProvider desCRYPTO = new TripleDESCryptoServiceProvider())
                {
                    bool getKeyResult = ObtainCryptKey(desCRYPTO);
                    if (getKeyResult == true)
                    {
                        // A random IV per call makes the output differ each time the same text is
                        // encrypted, so the caller must store the returned IV with the ciphertext.
                        desCRYPTO.GenerateIV();

                        // UTF-16 bytes, which Decrypt3DES_Core matches. For example, "ab" gives 4
                        // bytes, default padding fills them to one 8-byte block, and the Base64
                        // result is 12 characters.
                        byte[] to_encrypt = Encoding.Unicode.GetBytes(OriginalString);
                        using (ICryptoTransform encryptor = desCRYPTO.CreateEncryptor())
                        {
                            string returned = Convert.ToBase64String(encryptor.TransformFinalBlock(to_encrypt, 0, to_encrypt.Length));
                            ivBytesAsBase64Out = Convert.ToBase64String(desCRYPTO.IV);
                            return returned;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                DB.Logging(LoggingSeverity.error, "[0100] - An error occured in encrypting data. - " + ex.Message + ".");
            }
            // Reached when the key could not be obtained or an exception was caught; the caller
            // sees an empty string in both cases.
            return "";
        }

        /// <summary>
        /// Core decryption method. Returns empty string if fails to decrypt.
        /// </summary>
        private static string Decrypt3DES_Core(string cryptedString, byte[] ivBytes, byte[] optionalKeyBytes)
        {
            try // try to decrypt
            {
                using (TripleDESCryptoServiceProvider desCRYPTO = new TripleDESCryptoServiceProvider())
                {
                    // An explicit key takes precedence; null means the stored key file is used.
                    if (optionalKeyBytes != null)
                    {
                        desCRYPTO.Key = optionalKeyBytes;
                    }
                    else
                    {
                        bool getKeyResult = ObtainCryptKey(desCRYPTO);
                        if (getKeyResult == false)
                            return "";
                    }

                    // Must be the IV that Encrypt3DES returned with this ciphertext.
                    desCRYPTO.IV = ivBytes;

                    // Invalid Base64 throws a FormatException, which ends in the catch below and
                    // returns an empty string.
                    byte[] cryptedBytes = Convert.FromBase64String(cryptedString);

                    using (ICryptoTransform decryptor = desCRYPTO.CreateDecryptor())
                    {
                        // Padding is stripped here; a wrong key usually shows up as a padding
                        // CryptographicException, which is caught below.
                        byte[] finalBytes = decryptor.TransformFinalBlock(cryptedBytes, 0, cryptedBytes.Length);
                        return Encoding.Unicode.GetString(finalBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                DB.Logging(LoggingSeverity.error, "[0101] - An error occured decrypting data. - " + ex.Message + ".");
                return "";
            }
        }
        /// <summary>
        /// This decrypt method does not put ANY pseudorandomness into the Decrypt process and thus is dangerous from a cryptographic point of view.
        /// Use of this function is deprecated.
        /// </summary>
        public static string LegacyDecrypt3DES(string cryptedString)
        {
            // Because a key is passed, ObtainCryptKey and the key file are never touched on this
            // path.
            return Decrypt3DES_Core(cryptedString, legacySFIV, legacySFKey);
        }

        /// <summary>
        /// Returns empty string if failed to decrypt.
        /// </summary>
        public static string Decrypt3DES(string cryptedString, string ivBytesAsBase64)
        {
            // FromBase64String runs outside the core's try block, so a malformed IV string throws
            // to the caller instead of returning an empty string.
            return Decrypt3DES_Core(cryptedString, Convert.FromBase64String(ivBytesAsBase64), null);
        }
    }
}
