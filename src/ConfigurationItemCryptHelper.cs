namespace mirovan.SecGate.Core.Helpers
{
    using System.Text.RegularExpressions;
    using SecGateConnector.dratalinApi;

    /// <summary>
    /// Reads configuration items that may be stored encrypted.
    /// </summary>
    public static class ConfigurationItemCryptHelper
    {
        /// <summary>
        /// The helper's own AES key, in the format that SecurityProvider.CreateAesKey makes.
        /// </summary>
        const string cAesKey = "QU8xUCt3aWk5Ty9zV1VGeUl4NVJJUT09LFBwb3RNS0NqQXFBL3JLYTZFQ1BHZDFxZ3dTa0hHbXlxaDl1ZGhZdnpHYlk9";

        /// <summary>
        /// A value that starts with a marker matching markerPattern has the marker removed and the
        /// rest decrypted. Any other value comes back unchanged.
        /// </summary>
        public static string GetDecryptedString(string value, string markerPattern)
        {
            Match marker = Regex.Match(value, "^(?:" + markerPattern + ")");
            if (!marker.Success)
            {
                return value;
            }
            return new SecurityProvider().AesDecrypt(cAesKey, value.Substring(marker.Length), 256);
        }
    }
}
