namespace SecGateConnector.dratalinApi
{
    /// <summary>
    /// Connection details for an opened SFTP session. SessionUsername may be empty but not null, so
    /// an empty value is a valid result. Port is not range-checked here.
    /// </summary>
    public class SftpOpenSessionResponse
    {
        public SftpOpenSessionResponse(string sessionUsername, string sessionAuthKey, string host, int port, string ticketNumber)
        {
            SessionUsername = sessionUsername;
            SessionAuthKey = sessionAuthKey;
            Host = host;
            Port = port;
            TicketNumber = ticketNumber;
        }

        /// <summary>
        /// The username assigned once the session has been created, it can be empty (but not null).
        /// </summary>
        public string SessionUsername { get; set; }

        /// <summary>
        /// The authentication key for the session.
        /// </summary>
        public string SessionAuthKey { get; set; }

        /// <summary>
        /// The host the Sftp session will be connecting to.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// The port to connect to through the SFTP to.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// In anonymous ticket sessions contains the number of the assigned ticket (only for anonymous ticket sessions).
        /// </summary>
        public string TicketNumber { get; set; }
    }
}
