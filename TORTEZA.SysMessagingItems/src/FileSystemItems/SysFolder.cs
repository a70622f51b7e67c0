using System;

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// A folder found by a file system reader.
    /// </summary>
    public class SysFolder
    {
        public string Name { get; set; }

        public string ShortName { get; set; }

        /// <summary>
        /// Full path of the folder, its name included.
        /// </summary>
        public string FolderPath { get; set; }

        public SysFolderType FolderType { get; set; }

        public FolderID FolderID { get; set; }

        /// <summary>
        /// Node number of the parent folder.
        /// </summary>
        public long ParentFolderID { get; set; }

        public bool Deleted { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public DateTime LastAccess { get; set; }

        public int Attributes { get; set; }

        /// <summary>
        /// Copies the folder; the copy has its own FolderID.
        /// </summary>
        public object Clone()
        {
            SysFolder copy = (SysFolder)MemberwiseClone();
            if (FolderID != null)
            {
                copy.FolderID = new FolderID(FolderID.ReaderID, FolderID.PartitionID.PartitionIdOrOffset.ToString(), FolderID.FolderNodeNumber.ToString());
            }
            return copy;
        }
    }
}
