namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// One partition of a disk: where it lies, its file system and its geometry. The storage reader
    /// and the file system reader of the partition share one instance.
    /// </summary>
    public class PartitionInfo
    {
        public FileSystemType FileSystemType { get; set; }

        /// <summary>
        /// Disk offset of the partition in bytes.
        /// </summary>
        public long Offset { get; set; }

        public long OffsetInSectors { get; set; }

        /// <summary>
        /// Size of the partition in bytes.
        /// </summary>
        public long TotalSpace { get; set; }

        public PartitionId PartitionID { get; set; }

        public string PartitionLabel { get; set; }

        /// <summary>
        /// First sector of the partition, as read when the partition was found.
        /// </summary>
        public byte[] BootSector { get; set; }

        public long BytesPerSectors { get; set; }

        public long SectorsPerCluster { get; set; }

        public long BytesPerCluster { get; set; }
    }
}
