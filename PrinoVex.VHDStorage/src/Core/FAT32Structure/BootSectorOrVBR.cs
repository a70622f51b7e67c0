/*
 * Holds the fields of a FAT32 volume boot record as plain public fields, with the common FAT part
 * followed by the FAT32 extended part and no methods or checks of its own.
 */
using System;

namespace PrinoVex.VHDStorage.Core.FAT32Structure
{
    /// <summary>
    /// Boot sector (volume boot record) of a FAT32 partition.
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
        /// Sits where the FAT16 struct keeps TotalSector16.
        /// </summary>
        public UInt16 Unused;
        public byte MediaDescriptor;
        /// <summary>
        /// By the FAT32 layout this is zero, and the real size of a FAT is in
        /// NumberOfSectorsPerFAT.
        /// </summary>
        public UInt16 SectorsPerFAT;
        public UInt16 SectorsPerTrack;
        public UInt16 NumberOfHeads;
        public UInt32 NumberOfHiddenSectorsInPartition;
        public UInt32 NumberOfSectorsInPartition;
        public UInt32 NumberOfSectorsPerFAT;
        public UInt16 Flags;
        public UInt16 VersionOfFAT32Drive;
        public UInt32 StartClusterNumberOfRootDirectory;
        public UInt16 FileInformationSectorNumber;
        public UInt16 BackupBootSectorNumber;
        /// <summary>
        /// This and VolumeNameOfPartition are arrays, so a copy of the struct shares their bytes
        /// with the original.
        /// </summary>
        public byte[] Reserved;
        public byte LogicalDriveNumberOfPartition;
        public byte Unused1;
        public byte ExtendedSignature;
        public UInt32 SerialNumberOfPartition;
        public byte[] VolumeNameOfPartition;
        public UInt64 FATName;
        public UInt16 BootRecordSignature;
    }
}
