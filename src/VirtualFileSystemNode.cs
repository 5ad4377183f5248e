namespace SecGateConnector.dratalinApi
{
    using System;
    using System.Collections.ObjectModel;

    /// <summary>
    /// A file or folder node. A node built from a path has only ID set; Name stays null, FileSize
    /// zero and the dates at DateTime.MinValue until assigned.
    /// </summary>
    public class VirtualFileSystemNode
    {
        /// <summary>
        /// Created once in the constructor and exposed without a setter. Callers change the
        /// children in place, which raises ObservableCollection change notifications.
        /// </summary>
        private ObservableCollection<VirtualFileSystemNode> children;
        public VirtualFileSystemNode(string path)
        {
            this.children = new ObservableCollection<VirtualFileSystemNode>();
            // HasChildren is a separate flag and is not updated when Children changes, so callers
            // must keep the two in step.
            this.HasChildren = false;
            // Per NodeType's own description, 3 marks a file/folder. Shares, users and public
            // folders need NodeType set after construction.
            this.NodeType = 3;
            this.ID = path;
        }

        /// <summary>
        /// The unique URL like ID of the folder.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// The name of the Virtual node , normal Virtual file name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The size of the file (in bytes).
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Int representation of ESecgateVFSRootTypes.
        /// </summary>
        public int RootFolderType { get; set; }

        /// <summary>
        /// 0 represents a Share, 1 represents a User, 2 represents a public folder, 3 represents a file/folder.
        /// </summary>
        public int NodeType { get; set; }

        /// <summary>
        /// The creation date of the file.
        /// </summary>
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// The modification date of the file.
        /// </summary>
        public DateTime DateModified { get; set; }

        /// <summary>
        /// This field specifies the folder has children objects (or not).
        /// </summary>
        public bool HasChildren { get; set; }

        /// <summary>
        /// The Virtual nodes of the Virtual folder.
        /// </summary>
        public ObservableCollection<VirtualFileSystemNode> Children
        {
            get { return children; }
        }
    }
}
