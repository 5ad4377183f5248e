/*
 * Pairs two Base64 key strings that CreateRsaKeyPair fills with exported CSP blobs; both are
 * read-only after construction.
 */
namespace SecGateConnector.dratalinApi
{
    public class RsaKeyPair
    {
        public RsaKeyPair(string privateKey, string publicKey)
        {
            PrivateKey = privateKey;
            PublicKey = publicKey;
        }

        public string PrivateKey { get; private set; }

        public string PublicKey { get; private set; }
    }
}
