/*
 * Holds what a successful login reports about the user: name, claims, file limits and the latest
 * scan state; HandshakeResponse carries it as UserData.
 */
namespace SecGateConnector.dratalinApi
{
    using System;
    using System.Collections.Generic;

    public class LoginSuccessfulMessage
    {
        /// <summary>
        /// Leaves every property at its default, so Claims and FileLimitsConfig stay null until
        /// they are set.
        /// </summary>
        public LoginSuccessfulMessage()
        {

        }

        public LoginSuccessfulMessage(string username,
            List<SecGateClaim> claims,
            FileLimitsConfig fileLimitsConfig,
            int pendingScanJobsCount,
            bool lastScanResultStatus,
            DateTime? lastScanTimestamp)
        {
            Username = username;
            Claims = claims;
            FileLimitsConfig = fileLimitsConfig;
            PendingScanJobsCount = pendingScanJobsCount;
            LastScanResultStatus = lastScanResultStatus;
            LastScanTimestamp = lastScanTimestamp;
        }

        public String Username { get; set; }

        public List<SecGateClaim> Claims { get; set; }

        public FileLimitsConfig FileLimitsConfig { get; set; }

        public int PendingScanJobsCount { get; set; }

        public bool LastScanResultStatus { get; set; }

        /// <summary>
        /// Null is allowed here, and the constructor passes it through unchanged.
        /// </summary>
        public DateTime? LastScanTimestamp { get; set; }
    }
}
