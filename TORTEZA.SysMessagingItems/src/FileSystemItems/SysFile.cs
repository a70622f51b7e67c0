using System;
using System.Collections.Generic;

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// A file found by a file system reader.
    /// </summary>
    public class SysFile
    {
        public string Name { get; set; }

        public string ShortName { get; set; }

        /// <summary>
        /// Full path of the file, its name included.
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// Every path the file was found under.
        /// </summary>
        public List<string> FilePath { get; set; }

        public FileID FileID { get; set; }

        /// <summary>
        /// Where the data lies in the image: a list of data runs, or for data kept inside an NTFS
        /// MFT record the offset of the data in that record.
        /// </summary>
        public object VMReaderStream { get; set; }

        /// <summary>
        /// Reader-specific start of the data, such as the first FAT cluster.
        /// </summary>
        public object ReaderStream { get; set; }

        public long ActualSize { get; set; }

        public long SizeOnDisk { get; set; }

        public bool IsDataResident { get; set; }

        public bool Deleted { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public DateTime LastAccess { get; set; }

        public int Attributes { get; set; }

        /// <summary>
        /// Copies the file; the copy has its own FileID, parent FolderID and path list.
        /// </summary>
        public object Clone()
        {
            SysFile copy = (SysFile)MemberwiseClone();
            if (FileID != null)
            {
                copy.FileID = new FileID();
                copy.FileID.FileNodeNumber = FileID.FileNodeNumber;
                FolderID parent = FileID.ParentFolderID;
                if (parent != null)
                {
                    copy.FileID.ParentFolderID = new FolderID(parent.ReaderID, parent.PartitionID.PartitionIdOrOffset.ToString(), parent.FolderNodeNumber.ToString());
                }
            }
            if (FilePath != null)
            {
                copy.FilePath = new List<string>(FilePath);
            }
            return copy;
        }
    }
}
