using TORTEZA.FileSystemItems;

namespace TORTEZA.Storage
{
    /// <summary>
    /// Raised for each file found.
    /// </summary>
    public delegate void FileFound(SysFile file);

    /// <summary>
    /// Raised for each folder found.
    /// </summary>
    public delegate void FolderFound(SysFolder folder);

    /// <summary>
    /// Raised for each partition found.
    /// </summary>
    public delegate void PartitionFound(PartitionInfo partition);

    /// <summary>
    /// Raised with the progress of a scan, in percent.
    /// </summary>
    public delegate void UpdateProgress(int percent);

    /// <summary>
    /// Reads a storage (a disk image) and the partitions on it.
    /// </summary>
    public interface IStorageReader
    {
        /// <summary>
        /// Path of the storage file.
        /// </summary>
        string FilePath { get; set; }

        PartitionInfo[] GetPartitions();

        SysFile[] GetFiles(FileID[] p_objFileIDs);

        /// <summary>
        /// Raises eFileFound for each file of the folder.
        /// </summary>
        bool GetFolderFiles(FolderID p_objFolderID);

        /// <summary>
        /// Reads the next chunk of a file; returns the count of bytes read, or -1.
        /// </summary>
        int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize);

        string ReaderID { get; set; }

        bool Scan(FSReaderScanParams p_objScanParams);

        void Search(SearchReaderParams p_objSearchReaderParams);

        void StopScan();

        event FileFound eFileFound;

        event FolderFound eFolderFound;

        event PartitionFound ePartitionFound;

        event UpdateProgress eUpdatePercent;
    }
}
