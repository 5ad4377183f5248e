/*
 * Wraps RSA and AES behind Base64 strings: CreateRsaKeyPair exports CSP blobs that RsaEncrypt and
 * RsaDecrypt import again, and CreateAesKey packs an IV and a key into one string that AesEncrypt
 * and AesDecrypt unpack. Text is turned into UTF-8 bytes before it is encrypted or hashed. The
 * class has no fields, and each call builds its own provider objects.
 */
namespace SecGateConnector.dratalinApi
{
    using System;
    using System.Security.Cryptography;

    using System.Text;

    /// <summary>
    /// Class SecurityProvider.
    /// </summary>
    public class SecurityProvider
    {
        /// <summary>
        /// Generates a fresh 2048-bit key pair; ExportCspBlob(false) yields only the public part
        /// and ExportCspBlob(true) includes the private part, each Base64 encoded.
        /// </summary>
        public RsaKeyPair CreateRsaKeyPair()
        {
            // The same provider type is set in all three RSA methods, so they build matching
            // providers.
            CspParameters cspParameters = new CspParameters
            {
                ProviderType = 0x01
            };

            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(2048, cspParameters);

            string exportedPublicKey = Convert.ToBase64String(rsaProvider.ExportCspBlob(false));
            string exportedPrivateKey = Convert.ToBase64String(rsaProvider.ExportCspBlob(true));

            return new RsaKeyPair(exportedPrivateKey, exportedPublicKey);
        }

        public string RsaEncrypt(string publicKey, string data)
        {
            CspParameters cspParameters = new CspParameters
            {
                ProviderType = 0x01
            };
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParameters);
            rsa.ImportCspBlob(Convert.FromBase64String(publicKey));

            byte[] inputBuffer = Encoding.UTF8.GetBytes(data);
            // Passing false selects PKCS#1 v1.5 padding, so with a 2048-bit key the UTF-8 input
            // can be at most 256 - 11 = 245 bytes; longer data throws.
            byte[] outputBytes = rsa.Encrypt(inputBuffer, false);
            rsa.Dispose();

            return Convert.ToBase64String(outputBytes);
        }

        public string RsaDecrypt(string privateKey, string encryptedString)
        {
            CspParameters cspParameters = new CspParameters
            {
                ProviderType = 0x01
            };
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParameters);
            rsa.ImportCspBlob(Convert.FromBase64String(privateKey));

            // Uses the same PKCS#1 v1.5 padding as RsaEncrypt; a mismatched private key or altered
            // input typically throws CryptographicException.
            byte[] plainTextBytes = rsa.Decrypt(Convert.FromBase64String(encryptedString), false);
            rsa.Dispose();

            return Encoding.UTF8.GetString(plainTextBytes, 0, plainTextBytes.Length);
        }

        /// <summary>
        /// Returns Base64(UTF-8 of "ivBase64,keyBase64"); with the default 256 the key is 32 bytes
        /// and the 128-bit IV is 16 bytes, giving 44 and 24 Base64 characters.
        /// </summary>
        public string CreateAesKey(int keySize = 256)
        {
            RijndaelManaged aes = new RijndaelManaged();
            
            aes.KeySize = keySize;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            aes.GenerateIV();

            string exportedIv = Convert.ToBase64String(aes.IV);

            aes.GenerateKey();
            string exportedKey = Convert.ToBase64String(aes.Key);

            // A comma works as the separator because the Base64 alphabet never contains one, so it
            // splits back into exactly two parts.
            string fullIvKeyPair = exportedIv + "," + exportedKey;

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(fullIvKeyPair));
        }

        public string AesEncrypt(string aesKey, string data, int keySize = 256)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.KeySize = keySize;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // Reverses CreateAesKey's packing: outer Base64 to UTF-8 text, split at the comma,
            // with index 0 as the IV and index 1 as the key.
            string[] ivAndKeySplit = Encoding.UTF8.GetString(Convert.FromBase64String(aesKey)).Split(',');

            aes.IV = Convert.FromBase64String(ivAndKeySplit[0]);
            aes.Key = Convert.FromBase64String(ivAndKeySplit[1]);

            byte[] inputBytes = Encoding.UTF8.GetBytes(data);
            ICryptoTransform encryptor = aes.CreateEncryptor();

            // All input is encrypted at once, and PKCS7 always appends 1 to 16 bytes, so 20 bytes
            // of UTF-8 become 32 bytes of ciphertext.
            byte[] outputBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            encryptor.Dispose();
            aes.Dispose();

            return Convert.ToBase64String(outputBytes);
        }

        public string AesDecrypt(string aesKey, string encryptedString, int keySize = 256)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.KeySize = keySize;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            
            string[] ivAndKeySplit = Encoding.UTF8.GetString(Convert.FromBase64String(aesKey)).Split(',');

            aes.IV = Convert.FromBase64String(ivAndKeySplit[0]);
            aes.Key = Convert.FromBase64String(ivAndKeySplit[1]);
            
            ICryptoTransform decryptor = aes.CreateDecryptor();

            byte[] inputBytes = Convert.FromBase64CharArray(encryptedString.ToCharArray(), 0, encryptedString.Length);
            // Decryption only succeeds with the aesKey string that was used for AesEncrypt;
            // otherwise PKCS7 padding removal typically throws.
            string returnValue = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length));
            decryptor.Dispose();
            aes.Dispose();

            return returnValue;
        }

        /// <summary>
        /// Used mostly for reset password tokens, the action will create an AES 256 key (used to be a token, now it creates the same key type as client side).
        /// </summary>
        /// <returns>Returns AES Key + IV (encoded in base 64).</returns>
        public string CreateToken()
        {
            // The result has CreateAesKey's packed format, so it can be passed as aesKey to
            // AesEncrypt and AesDecrypt.
            return this.CreateAesKey();
        }

        /// <summary>
        /// Calculates a SHA512 hash of the provided string.
        /// </summary>
        /// <param name="currentStringToHash">The string to create hash from.</param>
        /// <returns>The SHA512 hash from the string.</returns>
        public string CalculateSha512(string currentStringToHash)
        {
            var sha512Generator = new SHA512Cng();

            var encodedBytes = Encoding.UTF8.GetBytes(currentStringToHash);
            var calculatedHash = sha512Generator.ComputeHash(encodedBytes);

            var calculatedHashString = new StringBuilder(encodedBytes.Length);
            foreach (var t in calculatedHash)
            {
                // Each hash byte becomes two lowercase hex digits, so the 64-byte SHA-512 digest
                // always yields a 128-character string.
                calculatedHashString.Append(t.ToString("x2"));
            }

            return calculatedHashString.ToString();
        }
    }
}
