namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Kind of a partition. The values are the MBR partition-type bytes, so a type byte can be cast
    /// to this enum.
    /// </summary>
    public enum FileSystemType
    {
        /// <summary>
        /// Extended partition (CHS addressing).
        /// </summary>
        Extended = 0x05,

        /// <summary>
        /// FAT16 partition.
        /// </summary>
        FAT16 = 0x06,

        /// <summary>
        /// NTFS partition.
        /// </summary>
        NTFS = 0x07,

        /// <summary>
        /// FAT32 partition (CHS addressing).
        /// </summary>
        FAT32 = 0x0B,

        /// <summary>
        /// FAT32 partition (LBA addressing).
        /// </summary>
        FAT32_LBA = 0x0C,

        /// <summary>
        /// Extended partition (LBA addressing).
        /// </summary>
        EXTEND_MODE = 0x0F
    }
}
