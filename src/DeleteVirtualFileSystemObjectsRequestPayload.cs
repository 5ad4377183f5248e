namespace SecGateConnector.dratalinApi
{
    using System.Collections.Generic;

    /// <summary>
    /// Request body for deleting virtual file system nodes. Every value except the node list is
    /// read-only after construction.
    /// </summary>
    public class DeleteVirtualFileSystemObjectsRequestPayload
    {
        /// <summary>
        /// If only the session type and nodes are passed, ForGroup, ForUser and PathToKeep stay
        /// null and DeleteEmptyFolders stays false.
        /// </summary>
        public DeleteVirtualFileSystemObjectsRequestPayload(VfsSessionTypes deleteSessionType, List<VirtualFileSystemNode> virtualFileSystemNodes, string forGroup = null, string forUser = null, bool deleteEmptyFolders = false, string pathToKeep = null)
        {
            DeleteSessionType = deleteSessionType;
            // The caller's list is stored by reference, so later changes to it show up in this
            // payload.
            VirtualFileSystemNodes = virtualFileSystemNodes;
            ForGroup = forGroup;
            ForUser = forUser;
            DeleteEmptyFolders = deleteEmptyFolders;
            PathToKeep = pathToKeep;
        }

        /// <summary>
        /// The virtual file system session type used to create a session for deleting files.
        /// </summary>
        public VfsSessionTypes DeleteSessionType { get; private set; }

        /// <summary>
        /// Optional string with a target user name for deleting files.
        /// </summary>
        public string ForUser { get; private set; }

        /// <summary>
        /// Optional string with a target group name for deleting files.
        /// </summary>
        public string ForGroup { get; private set; }

        /// <summary>
        /// List of Virtual File System Node instances for deleting (Physical files or Virtual folders).
        /// </summary>
        public List<VirtualFileSystemNode> VirtualFileSystemNodes { get; set; }

        /// <summary>
        /// Optional bool flag instructing the system to delete empty virtual folders after removing files.
        /// </summary>
        public bool DeleteEmptyFolders { get; private set; }

        /// <summary>
        /// Optional string with a path (in the virtual file system) to keep.
        /// </summary>
        public string PathToKeep { get; private set; }
    }
}
