using TORTEZA.FileSystemItems;

namespace TORTEZA.FileSystemReader
{
    /// <summary>
    /// Raised for each file a reader finds.
    /// </summary>
    public delegate void DelFileFound(SysFile file);

    /// <summary>
    /// Raised for each folder a reader finds.
    /// </summary>
    public delegate void DelFolderFound(SysFolder folder);

    /// <summary>
    /// Raised with the progress of a scan, in percent.
    /// </summary>
    public delegate void UpdatePercent(int percent);

    /// <summary>
    /// Asks for the actual disk offset of an offset within the partition.
    /// </summary>
    public delegate long DelGetActualOffset(long offset);

    /// <summary>
    /// Asks for size bytes at a disk offset.
    /// </summary>
    public delegate byte[] DelGetBuffer(long offset, int size);

    /// <summary>
    /// Reads the files and folders of one partition.
    /// </summary>
    public interface IFileSystemReader
    {
        /// <summary>
        /// Returns the files and folders of a folder; the storage reader's file-found event is
        /// raised for each file.
        /// </summary>
        object[] GetFolderObjects(FolderID p_objFolderID);

        PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset);

        /// <summary>
        /// Scans the partition, raising the found events.
        /// </summary>
        bool NormalScan(FSReaderScanParams p_objScanParams);

        long PartitionOffset { get; set; }

        string ReaderID { get; set; }

        void StopScan();

        event DelFileFound eFileFoundEvent;

        event DelFolderFound eFolderFoundEvent;

        event DelGetActualOffset eGetActualOffset;

        event DelGetBuffer eGetBufferEvent;

        event UpdatePercent eUpdatePercent;
    }
}
