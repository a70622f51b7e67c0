/*
 * Holds the fields of a FAT16 volume boot record as plain public fields in the order of the FAT
 * layout, with no methods or checks of its own.
 */
using System;

namespace PrinoVex.VHDStorage.Core.FAT16Structure
{
    /// <summary>
    /// Boot sector (volume boot record) of a FAT16 partition.
    /// </summary>
    public struct BootSectorOrVBR
    {
        public UInt32 JumpInstruction;
        public UInt64 OEMName;
        public UInt16 BytesPerLogicalSector;
        public byte LogicalSectorsPerCluster;
        public UInt16 CountOfReservedLogicalSectors;
        public byte NumberOfCopiesOfFileAllocationTables;
        public UInt16 MaximumRootEntries;
        /// <summary>
        /// By the FAT layout, zero here means the sector count is in NumberOfSectorsInPartition
        /// instead.
        /// </summary>
        public UInt16 TotalSector16;
        public byte MediaDescriptor;
        public UInt16 SectorsPerFAT;
        public UInt16 SectorsPerTrack;
        public UInt16 NumberOfHeads;
        public UInt32 NumberOfHiddenSectorsInPartition;
        public UInt32 NumberOfSectorsInPartition;
        public byte DriveNumber;
        public byte Reserved1;
        public byte BootSignature;
        public UInt32 VolumeSerialNumber;
        /// <summary>
        /// An array field, so a copy of this struct shares the label bytes with the original.
        /// </summary>
        public byte[] VolumeLabel;
        public UInt64 FileSystemType;
    }
}
