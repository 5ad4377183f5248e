namespace SecGateConnector.dratalinApi
{

    /// <summary>
    /// Numbering by tens: 1 is upload, 10–12 user downloads, 20–22 admin downloads, 30 temp, 40–41
    /// recycle bin. Only Upload allows writing. The value 12 also exists in VfsSessionTypes, so an
    /// int stored without its enum type can be read as either.
    /// </summary>
    public enum SftpSessionTypes
    {

        /// <summary>
        /// Operation Session acting as an upload, while the KeepFile flag of the QueueJob determines whether the uploaded files are being downloaded by anonymous user or external organization, then the files are being deleted once the connection is closed or if not they are kept.
        /// </summary>
        Upload = 1,

        /// <summary>
        /// User Download Session acting as a download session, without the option of changing the files within the session, used by regular users.
        /// </summary>
        UserDownload = 10,

        /// <summary>
        /// Group Share Download Session acting as a download session, without the option of changing the files within the session, used by regular users.
        /// </summary>
        GroupShareDownload = 12,

        /// <summary>
        /// Admin User Download Session acting as a download session, without the option of changing the files within the session, only opened for the admin user or the admin group.
        /// </summary>
        AdminUserDownload = 20,
        
        /// <summary>
        /// Group Share Download Session acting as a download session, without the option of changing the files within the session, used by regular users.
        /// </summary>
        AdminGroupShareDownload = 22,

        /// <summary>
        /// Temp Download Session acting as a download session, without the option of changing the files within the session, treated like a Admin download session, but pointing to a location within the Temp folder.
        /// </summary>
        TempDownload = 30,

        /// <summary>
        /// Admin User Recycle Bin Download Session acting as a download session, without the option of changing the files within the session, treated like a Admin download session, but pointing to the user Recycle Bin.
        /// </summary>
        AdminRecycleBinUserDownload = 40,

        /// <summary>
        /// Group Share Recycle Bin Download Session acting as a download session, without the option of changing the files within the session, treated like a Admin download session, but pointing to the group Recycle Bin.
        /// </summary>
        AdminRecycleBinGroupShareDownload = 41
    }
}
