namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Parameters of a storage reader.
    /// </summary>
    public class StorageParams
    {
        public FileSystemReaderParams FileSystemReaderParams { get; set; }
    }

    /// <summary>
    /// Parameters of the file system readers of a storage.
    /// </summary>
    public class FileSystemReaderParams
    {
        /// <summary>
        /// Path of the disk image file.
        /// </summary>
        public string DriveFilePath { get; set; }
    }

    /// <summary>
    /// Parameters of a scan.
    /// </summary>
    public class FSReaderScanParams
    {
        /// <summary>
        /// Folder for temporary files of the scan.
        /// </summary>
        public string TmpStoragePath { get; set; }
    }
}
