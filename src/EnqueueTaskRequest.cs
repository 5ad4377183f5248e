namespace SecGateConnector.dratalinApi
{
    /// <summary>
    /// Request body for enqueuing an upload task under a ticket. Every property has a public
    /// setter, so constructor values can still be replaced before the request is sent.
    /// </summary>
    public class EnqueueTaskRequest
    {
        /// <summary>
        /// The order here is forUser then forGroup, which is the reverse of
        /// DeleteVirtualFileSystemObjectsRequestPayload and OpenSftpSessionRequestPayload. Both are
        /// strings, so swapped arguments still compile. No parameter has a default, so unused
        /// optional fields must be passed explicitly as null or false.
        /// </summary>
        public EnqueueTaskRequest(string ticketNumber, string forUser, string forGroup, string targetVirtualFolderId, long totalFiles, long totalSize, bool keepFiles, bool isAnonymousMode, bool encryptContent, string contactPerson, string anonymousDescription)
        {
            TicketNumber = ticketNumber;
            ForGroup = forGroup;
            ForUser = forUser;
            TargetVirtualFolderId = targetVirtualFolderId;
            // TotalFiles and TotalSize are long, so they can hold counts and sizes above
            // int.MaxValue, matching the long limits in FileLimitsConfig.
            TotalFiles = totalFiles;
            TotalSize = totalSize;
            KeepFiles = keepFiles;
            IsAnonymousMode = isAnonymousMode;
            EncryptContent = encryptContent;
            ContactPerson = contactPerson;
            AnonymousDescription = anonymousDescription;
        }

        /// <summary>
        /// Ticket number under which the user will Enqueue a task.
        /// </summary>
        public string TicketNumber { get; set; }

        /// <summary>
        /// Optional string with a target user name for uploading files.
        /// </summary>
        public string ForUser { get; set; }

        /// <summary>
        /// Optional string with a target group name for uploading files.
        /// </summary>
        public string ForGroup { get; set; }

        /// <summary>
        /// Id of the parent folder the uploaded files should be stored within.
        /// </summary>
        public string TargetVirtualFolderId { get; set; }

        /// <summary>
        /// Total number of files the auto-wizard will upload. (Each of this files must get a target position with the UploadFile RPC Method.
        /// </summary>
        public long TotalFiles { get; set; }

        /// <summary>
        /// Overall size of the data being uploaded.
        /// This can't be bypassed or changed during the upload.
        /// </summary>
        public long TotalSize { get; set; }

        /// <summary>
        /// Flag indicating that the QueueJob Command should keep the transferred files, or that they should be deleted upon download.
        /// </summary>
        public bool KeepFiles { get; set; }

        /// <summary>
        /// The optional bool flag indicating that the user used the Anonymous Connector (so the application should track it accordingly).
        /// </summary>
        public bool IsAnonymousMode { get; set; }

        /// <summary>
        /// The optional bool flag preventing the OPSWAT scanning service from performing Sanitization operations on the content. (If no action is taken to prevent Sanitization, the OPSWAT sanitization service will strip out embedded content and active content from any files that support embedded content and active content, that result in a clean state. For any files that do not support embedded content or active content, the result will be Treat as malicious).
        /// </summary>
        public bool EncryptContent { get; set; }

        /// <summary>
        /// Optional string containing a Name for the Contact person (mostly relevant to the Anonymous Connector)
        /// </summary>
        public string ContactPerson { get; set; }

        /// <summary>
        /// Optional String indicating that the requester IP, Hostname and other optional environment data should be included in any outbound messages
        /// </summary>
        public string AnonymousDescription { get; set; }
    }
}
