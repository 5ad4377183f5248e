namespace SecGateConnector.dratalinApi
{
    using System;

    /// <summary>
    /// Outer handshake envelope. Both members are Base64 text, so the type carries no raw binary
    /// data.
    /// </summary>
    public class HandshakeRequest
    {
        /// <summary>
        /// Gets or sets the public key (encoded in Base64) which the ProtectedSymmetricKey belongs to (you need to use the corresponding SymmetricKey when decrypting the EncryptedPayload field).
        /// </summary>
        /// <value>
        /// The public key (encoded in Base64).
        /// </value>
        public string ProtectedSymmetricKey { get; set; }

        /// <summary>
        /// Gets or sets the Aes encoded payload encoded in Base64.
        /// </summary>
        /// <value>
        /// The Aes encoded payload encoded in Base64.
        /// </value>
        public string EncryptedPayload { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HandshakeRequest"/> class.
        /// </summary>
        /// <param name="protectedSymmetricKey">The public key (encoded in Base64) which the ProtectedSymmetricKey  belongs to (you need to use the corresponding SymmetricKey when decrypting the EncryptedPayload field).</param>
        /// <param name="encryptedPayload">The AES encrypted payload encoded in Base64.</param>
        public HandshakeRequest(String protectedSymmetricKey, String encryptedPayload)
        {
            // Values are stored as given without any Base64 check. Malformed input only fails
            // where it is later decoded.
            this.ProtectedSymmetricKey = protectedSymmetricKey;
            this.EncryptedPayload = encryptedPayload;
        }        
    }
}
