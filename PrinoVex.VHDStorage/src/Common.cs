using System;

namespace PrinoVex.VHDStorage
{
    /// <summary>
    /// This class defines common information.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Rounding buffer size
        /// </summary>
        private static int Count = 0;

        /// <summary>
        /// Default Partition Label.
        /// </summary>
        public static string DefaultPartitionLabel = "Device";

        /// <summary>
        /// Size of Metadata Header
        /// </summary>
        public const int MetaDataHeaderSize = 32;

        /// <summary>
        /// Size of boot sector or boot record.
        /// </summary>
        public const int BootSectorSize = 512;

        /// <summary>
        /// Sector size of a VHD.
        /// </summary>
        public const int DiskSectorSize = 512;

        #region VHDX constants

        /// <summary>
        /// Signature of file identifier. This is a 512 byte structure.
        /// </summary>
        public const UInt64 FileIdentifierSignature = 0x656C696678646876;

        /// <summary>
        /// Signature for VHDX region header table entry.
        /// </summary>
        public const UInt32 RegionTableHeaderSignature = 0x69676572;

        /// <summary>
        /// Signature for VHDX metadata region.
        /// </summary>
        public const UInt64 MetaDataRegionHeaderSignature = 0x617461646174656D;

        #endregion

        #region Other Constants

        /// <summary>
        /// Represents path seperator.
        /// </summary>
        public const string PathSeperator = @"\";

        /// <summary>
        /// Represents Temporary Folder.
        /// </summary>
        public const string TempStorageFolderName = @"Temp";

        /// <summary>
        /// Represents root folder path
        /// </summary>
        public const string RootFolderPath = @"\" + RootFolderName;

        /// <summary>
        /// Name of root-folder.
        /// </summary>
        public const string RootFolderName = "Root-Folder";

        /// <summary>
        /// Path of Orphan folder.
        /// </summary>
        public const string OrphanFolderPath = @"\" + RootFolderName + @"\" + OrphanFolderName;

        /// <summary>
        /// Name of Orphan-Folder.
        /// </summary>
        public const string OrphanFolderName = "Orphan-Folder";

        #endregion

        #region NTFS Constant

        /// <summary>
        /// Record size of MFT.
        /// </summary>
        public const short MFTRecordSize = 1024;

        /// <summary>
        /// MFT File Identifier.
        /// </summary>
        public const uint MFTFILEIdentifier = 0x454C4946;

        /// <summary>
        /// MFT File Name.
        /// </summary>
        public const string MFTFileName = "$MFT";

        /// <summary>
        /// Default buffer size.
        /// </summary>
        public const int BufferSize = 0x80000;// 512.0 K

        /// <summary>
        /// Size of record containing information about partition.
        /// </summary>
        public const int PartitionEntrySizeInBootRecord = 16;
        #endregion

        #region VHD Header constant

        /// <summary>
        /// Child creator tool. value can be limited to 256 5-bit ASCII characters.
        /// </summary>
        public const int CreatorLength = 256;

        /// <summary>
        /// Total size of header.
        /// </summary>
        public const int HeaderTotalSize = 1024 * 1024; //1MB

        /// <summary>
        /// Header file Identifier.
        /// </summary>
        public const int HeaderFileIdentifier = 64 * 1024;

        /// <summary>
        /// Size of Header. Two copies.
        /// </summary>
        public const int HeaderSize = 64 * 1024;

        /// <summary>
        /// Region table size.
        /// </summary>
        public const int HeaderRegionTableSize = 64 * 1024;

        /// <summary>
        /// Size of Reserved space..
        /// </summary>
        public const int HeaderReservedSize = 704 * 1024;

        #region Offset related constants.

        /// <summary>
        /// Offset of File Identifier in VHD file. This is a 64KB size structure.
        /// </summary>
        public const int StartOffsetOfFileIdentifier = 0 * 1024;

        /// <summary>
        /// Offset of Header 1 in VHD file.
        /// </summary>
        public const int StartOffsetOfHeader1 = 64 * 1024;

        /// <summary>
        /// Offset of Header 2 in VHD file.
        /// </summary>
        public const int StartOffsetOfHeader2 = 128 * 1024;

        /// <summary>
        /// Offset of Region table 1 in VHDX file
        /// </summary>
        public const int StartOffsetOfRegionTable1 = 192 * 1024;

        /// <summary>
        /// Offset of Region table 2 in VHDX file
        /// </summary>
        public const int StartOffsetOfRegionTable2 = 256 * 1024;

        /// <summary>
        /// Offset of Entries of Region table 1 in VHDX file.
        /// </summary>
        public const int StartOffsetOfRegionTable1Entries = StartOffsetOfRegionTable1 + 16;

        /// <summary>
        /// Offset of Entries of Region table 2 in VHDX file
        /// </summary>
        public const int StartOffsetOfRegionTable2Entries = StartOffsetOfRegionTable2 + 16;

        #endregion

        #endregion

        #region VHDX structure
        /// <summary>
        /// Each array below is one VHDX region or metadata item identifier, held as four unsigned
        /// parts in a fixed order. The order of the four elements is part of the identifier, so
        /// swapping elements or changing any single value turns it into a different identifier that
        /// will no longer match. The second and third values of every array fit in 16 bits, while
        /// the first and last use wider ranges. Arrays are reference objects, so a change made to
        /// an element through this static field is seen by every reader of the field for the rest
        /// of the process.
        /// </summary>
        public static UInt64[] BlockAllocationTableRegion = { 767719270UL, 63011UL,
                                                              16896UL, 597568744319968413UL };
        /// <summary>
        /// Identifies the metadata region among the region table entries read at
        /// StartOffsetOfRegionTable1Entries or StartOffsetOfRegionTable2Entries. The block
        /// allocation table identifier above is found among those same region table entries.
        /// </summary>
        public static UInt64[] MetaDataRegion = { 2340200966UL, 18320UL,
                                                  19354UL, 7964632456753577656UL };
        /// <summary>
        /// The identifiers from here on name items inside the metadata region rather than regions
        /// of the file. They are kept in the same four-part layout as the region identifiers, so
        /// one comparison routine can handle both kinds.
        /// </summary>
        public static UInt64[] FileParametersMetaData = { 3399575351UL, 64054UL,
                                                          19779UL, 7775258782643500723UL };
        /// <summary>
        /// Identifies the metadata item holding the virtual disk size, as distinct from the size of
        /// the file itself.
        /// </summary>
        public static UInt64[] VirtualDiskSizeMetaData = { 799359524UL, 52507UL,
                                                           18550UL, 13327342999388885426UL };
        /// <summary>
        /// Identifies the page 83 data metadata item.
        /// </summary>
        public static UInt64[] Page83DataMetaData = { 3200914091UL, 45798UL,
                                                      17699UL, 5100046065256886163UL };
        /// <summary>
        /// Identifies the logical sector size metadata item. Its value is read from the image, so
        /// it is not necessarily equal to DiskSectorSize.
        /// </summary>
        public static UInt64[] LogicalSectorSizeMetaData = { 2168569629UL, 43375UL,
                                                             18185UL, 6893879254953641914UL };
        /// <summary>
        /// Identifies the physical sector size metadata item, which is kept separate from the
        /// logical sector size item above.
        /// </summary>
        public static UInt64[] PhysicalSectorSizeMetaData = { 3450030279UL, 17501UL,
                                                              17521UL, 6252493072599992732UL };
        /// <summary>
        /// Identifies the parent locator metadata item.
        /// </summary>
        public static UInt64[] ParentLocatorMetaData = { 2832424749UL, 45835UL,
                                                         17741UL, 912880836952717227UL };
        #endregion
    }
}
