namespace SecGateConnector.dratalinApi
{
    /// <summary>
    /// Request body for opening an SFTP session. All values are read-only after construction.
    /// </summary>
    public class OpenSftpSessionRequestPayload
    {
        /// <summary>
        /// The optional strings default to null and come in group, user, ticket order, which is the
        /// reverse of EnqueueTaskRequest's user-then-group order. Named arguments keep the three
        /// strings from being mixed up.
        /// </summary>
        public OpenSftpSessionRequestPayload(SftpSessionTypes sessionType, string forGroup = null, string forUser = null, string forTicket = null)
        {
            // SftpSessionTypes values are not contiguous (1, 10, 12, 20, ...). Casting an
            // arbitrary int can therefore produce an unnamed member.
            SessionType = sessionType;
            ForGroup = forGroup;
            ForUser = forUser;
            ForTicket = forTicket;
        }

        /// <summary>
        /// The server session type used to create a session for downloading or uploading files.
        /// </summary>
        public SftpSessionTypes SessionType { get; private set; }

        /// <summary>
        /// Optional string with a target user name for the operation
        /// The operation can be both an upload of file sessions, in this case the admin shall provide the ForUser or ForGroup for where to upload it to, or where the QueuedJob Command will use the KeepFile or delete the files (discard them) once the transfer is over
        /// This optional target user or group name can also be used when the Admin wants to share certain files to a third party - this comes by the result of the GetTempDownloadSession RPC Command, or any other command requesting for an AdminDownloadSession
        /// </summary>
        public string ForUser { get; private set; }

        /// <summary>
        /// Optional string with a target group name for the operation
        /// The operation can be both an upload of file sessions, in this case the admin shall provide the ForUser or ForGroup for where to upload it to, or where the QueuedJob Command will use the KeepFile or delete the files (discard them) once the transfer is over
        /// This optional target user or group name can also be used when the Admin wants to share certain files to a third party - this comes by the result of the GetTempDownloadSession RPC Command, or any other command requesting for an AdminDownloadSession
        /// </summary>
        public string ForGroup { get; private set; }

        /// <summary>
        /// Optional string with a ticket number for the operation
        /// The operation can be both an upload of file sessions, in this case the admin shall provide the ForUser or ForGroup for where to upload it to, or where the QueuedJob Command will use the KeepFile or delete the files (discard them) once the transfer is over
        /// This optional target user or group name can also be used when the Admin wants to share certain files to a third party - this comes by the result of the GetTempDownloadSession RPC Command, or any other command requesting for an AdminDownloadSession
        /// </summary>
        public string ForTicket { get; private set; }
    }
}
