using System;

namespace PrinoVex.VHDStorage.Core
{
    /// <summary>
    /// Disk type of a VHD, as stored in its footer.
    /// </summary>
    public enum VHDTypeEnum
    {
        None = 0,
        Fixed = 2,
        Dynamic = 3,
        Differencing = 4
    }

    /// <summary>
    /// The 512-byte footer at the end of every VHD file.
    /// </summary>
    public struct HardDiskFooterStructure
    {
        public UInt64 Cookie;
        public UInt32 Features;
        public UInt32 FileFormatVersion;

        /// <summary>
        /// File offset of the dynamic disk header; for a fixed disk all bits are set.
        /// </summary>
        public Int64 DataOffset;
        public UInt32 TimeStamp;
        public UInt32 CreatorApplication;
        public UInt32 CreatorVersion;
        public UInt32 CreatorHostOS;
        public UInt64 OriginalSize;
        public UInt64 CurrentSize;
        public UInt32 DiskGeometry;
        public UInt32 DiskType;
        public UInt32 Checksum;
        public byte[] UniqueId;
        public byte SavedState;
    }

    /// <summary>
    /// The header of a dynamic or differencing VHD.
    /// </summary>
    public struct DynamicAndDifferencingDiskHeaderStructure
    {
    }
}
