/*
 * Reads a FAT32 partition stored inside a fixed or dynamic VHD image and builds an in-memory tree
 * of its files and folders, including entries marked deleted. GetPartitionInformation must run
 * first: it parses the boot sector into _bootSector and fills the PartitionInfo that every offset
 * calculation depends on. NormalScan then clears all state and registers a synthetic root folder
 * (node 0) and orphan folder (node -1). It reads the root directory's cluster chain and then
 * drains a queue of discovered subdirectories, reading each one's chain in turn. Each parsed file
 * is mapped to VHD byte ranges through the FAT chain and, for dynamic images, the block allocation
 * table, and every accepted item is reported through the file-found and folder-found events.
 */
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using PrinoVex.VHDStorage.Core;
using PrinoVex.VHDStorage.Core.FAT32Structure;
using PrinoVex.VHDStorage.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrinoVex.VHDStorage
{
    /// <summary>
    /// A scanning instance keeps all of its results in fields, so one scan runs at a time and a new
    /// NormalScan discards the previous tree.
    /// </summary>
    public class FAT32Reader : IFileSystemReader
    {
        #region Private Methods

        private const string NoNameFileName = "NoName";
        private const string AllCSVReportDirectoryPath = @"C:\Users\Administrator\Desktop\";
        private const string ReportFileExtension = ".csv";
        private const string AllFilesCSVReportFileName = "AllFiles";
        private const string AllFoldersCSVReportFileName = "AllFolders";
        private const string AllPendingFilesCSVReportFileName = "AllPendingFiles";
        private const string AllPendingFoldersCSVReportFileName = "AllPendingFolders";
        private const string AllDuplicateFilesCSVReportFileName = "AllDuplicateFiles";
        private const string AllDuplicateFoldersCSVReportFileName = "AllDuplicateFolders";
        private const int fileReportIndex = 0;
        private const int pendingFileReportIndex = 1;
        private const int duplicateFileReportIndex = 2;
        private const int folderReportIndex = 3;
        private const int pendingFolderReportIndex = 4;
        private const int duplicateFolderReportIndex = 5;
        private const long RootFolderNodeNumber = 0;
        private const long OrphanFolderNodeNumber = -1;
        /// <summary>
        /// EndOfClusterChain1 masks off the upper 4 reserved bits of each FAT entry.
        /// EndOfClusterChain2 is the value ReadNextClusterFromFAT returns when it cannot read an
        /// entry; it is at least EndOfClusterChain32, so IsClusterChainEnd treats it as the end of
        /// a chain.
        /// </summary>
        private const uint EndOfClusterChain1 = 0x0FFFFFFF;
        private const uint EndOfClusterChain2 = 0xFFFFFFFF;

        /// <summary>
        /// FAT32 entries from this value up to 0x0FFFFFFF end a cluster chain; the upper 4 bits of an entry are reserved.
        /// </summary>
        private const uint EndOfClusterChain32 = 0x0FFFFFF8;
        private const bool IsSystemFileShown = true;

        private VHDReader _vhdReaderInstance = null;
        private PartitionInfo _currentPartitionInfo = null;
        private HashSet<long> _allFiles = null;
        /// <summary>
        /// The outer key is a folder node number. The inner dictionary holds that folder under its
        /// own node number, plus the files whose parent is that folder, keyed by file node number.
        /// Subfolders sit under their own outer keys rather than in their parent's dictionary.
        /// ReadPath and GetFolderObjects depend on the _allFolders[n][n] self-entry.
        /// </summary>
        private Dictionary<long, Dictionary<long, object>> _allFolders = null;
        private Dictionary<long, SysFile> _allDuplicateFiles = null;
        private Dictionary<long, SysFolder> _allDuplicateFolders = null;
        /// <summary>
        /// Folders whose directory entries still have to be read, keyed by node number. NormalScan
        /// removes entries from this dictionary as it processes them.
        /// </summary>
        private Dictionary<long, SysFolder> _allPendingFolders = null;
        /// <summary>
        /// The first cluster of each queued folder's directory data, keyed by the same node numbers
        /// as _allPendingFolders.
        /// </summary>
        private Dictionary<long, uint> _allPendingFolderClusters = null;
        /// <summary>
        /// Node numbers whose directory data has already been read, so a folder queued twice is
        /// read only once.
        /// </summary>
        private List<long> _allProcessedFolderNodeNumbers = null;
        private Dictionary<long, SysFile> _allPendingFiles = null;
        private CSVWriter[] _csvWriter = new CSVWriter[6];
        private int _count = 1;
        /// <summary>
        /// Counter used for generated names; Reset sets it to 0, and ValidateName pre-increments
        /// it, so the first generated name ends in 1.
        /// </summary>
        private int _noNameFileIterator = 0;
        /// <summary>
        /// Next node number to hand out, shared by files and folders. It starts at 1 because 0 and
        /// -1 are taken by the synthetic root and orphan folders.
        /// </summary>
        private long _nodeIterator = 1;
        /// <summary>
        /// Long-name text collected so far for the entry being read. It lets a long name whose
        /// pieces straddle a cluster boundary continue into the next cluster's call to
        /// ReadAllEntries.
        /// </summary>
        private string PartialName = null;
        /// <summary>
        /// Null until ReadBootSector accepts a boot sector. Offset calculations read .Value, which
        /// throws InvalidOperationException while it is still null, so partition information must
        /// be read before any scan.
        /// </summary>
        private BootSectorOrVBR? _bootSector = null;
        /// <summary>
        /// Lazily loaded copy of the first FAT. Reset does not clear it, so a rescan of the same
        /// partition reuses it.
        /// </summary>
        private byte[] _fileAllocationTable = null;
        /// <summary>
        /// Set by StopScan, possibly from another thread while a scan is running. The scanning
        /// loops and GetFolderObjects poll it.
        /// </summary>
        private volatile bool _isStopScan = false;
        /// <summary>
        /// Clusters already visited in the current directory's chain. It is rebuilt at the start of
        /// each directory, and it ends the walk if the chain leads back to a visited cluster.
        /// </summary>
        private HashSet<uint> _directoryChainClusters = null;

        #region Private Event Methods

        /// <summary>
        /// Backing delegates for the public events below. Each is invoked only when non-null, and
        /// the file and folder delegates fire only after the item has been stored.
        /// </summary>
        private DelFileFound _eFileFoundEvent;
        private DelFolderFound _eFolderFoundEvent;
        private DelGetActualOffset _eGetActualOffset;
        private DelGetBuffer _eGetBufferEvent;
        private UpdatePercent _eUpdatePercent;

        #endregion

        /// <summary>
        /// To initialize all private variables.
        /// </summary>
        /// <param name="vhdReader"></param>
        /// <param name="currentPartitionInfo"></param>
        public FAT32Reader(VHDReader vhdReader, PartitionInfo currentPartitionInfo)
        {
            // Only stores references; nothing is read from the disk until GetPartitionInformation
            // or NormalScan is called.
            this._vhdReaderInstance = vhdReader;
            this._currentPartitionInfo = currentPartitionInfo;
            this._nodeIterator = 1;
        }

        /// <summary>
        /// To parse the partition's basic information.
        /// </summary>
        /// <param name="currentPartitionInfo"></param>
        /// <returns></returns>
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool isGet = false;
            byte[] buffer = null;
            // A boot sector already supplied with the partition is used if it covers at least one
            // full sector; otherwise one sector is read at the partition's starting offset.
            if (currentPartitionInfo.BootSector != null && currentPartitionInfo.BootSector.Length >= VHDReader.SectorSize)
            {
                isGet = true;
                buffer = currentPartitionInfo.BootSector;
            }
            else
            {
                isGet = _vhdReaderInstance.GetDataBufferFromDiskOffset(currentPartitionInfo.Offset, out buffer, VHDReader.SectorSize);
            }
            // The boot signature check gates parsing, so a sector without the signature never
            // reaches ReadPartitionInfo.
            if (isGet && _vhdReaderInstance.IsBootSignatureFound(ref buffer))
            {
                isGet = ReadPartitionInfo(ref buffer, ref currentPartitionInfo);
            }
            return isGet;
        }

        /// <summary>
        /// To parse the partition only to prepare MFT.
        /// </summary>
        /// <param name="p_objScanParams"></param>
        /// <returns></returns>
        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            // Clearing the stop flag first lets a scan run after an earlier StopScan. Reset then
            // empties every collection and restarts node numbering at 1.
            _isStopScan = false;
            bool isRead = false;
            Reset();

            // The root and orphan folders must be stored before any real entry is read. ReadPath
            // looks up _allFolders[-1][-1] as its fallback parent, and root-level entries attach
            // to node 0.
            isRead = CreateRootFolder();
            if (isRead)
            {
                isRead = CreateOrphanFolder();
                if (isRead)
                {
                    // Reads the root directory and its whole cluster chain. Every subdirectory
                    // found along the way is queued in _allPendingFolders with its first cluster.
                    isRead = ReadRootDirectory(); 
                    if (isRead)
                    {
                        // Drains the queue built so far. Subdirectories found while draining are
                        // added to the same dictionaries, so the loop continues until the whole
                        // tree has been visited or a stop is requested.
                        isRead = ProcessPendingFolders(_allPendingFolders, _allPendingFolderClusters);
                    }
                }
            }
            return isRead;
        }

        /// <summary>
        /// To get information of a File node.
        /// </summary>
        /// <param name="fileID"></param>
        /// <returns></returns>
        public SysFile GetFile(FileID fileID)
        {
            SysFile file = null;
            // Uses the Dictionary indexer, so the parent folder's node number must already be a
            // key in _allFolders or KeyNotFoundException is thrown. The result is null when the
            // file number is not among that folder's children or the entry found is not a SysFile.
            if (_allFolders[fileID.ParentFolderID.FolderNodeNumber] != null)
            {
                if (_allFolders[fileID.ParentFolderID.FolderNodeNumber].ContainsKey(fileID.FileNodeNumber))
                {
                    file = _allFolders[fileID.ParentFolderID.FolderNodeNumber][fileID.FileNodeNumber] as SysFile;
                }
            }
            return file;
        }

        /// <summary>
        /// To read (if needed) and get the instance of File Allocation Table.
        /// </summary>
        /// <returns></returns>
        private byte[] GetFileAllocationTable()
        {
            bool isRead = true;
            byte[] buffer = null;
            // Only the first FAT copy is read; later copies are skipped.
            if (_fileAllocationTable != null)
            {
                buffer = _fileAllocationTable;
            }
            else
            {
                // The FAT starts right after the reserved sectors. For example, with 32 reserved
                // sectors of 512 bytes it lies 16384 bytes past the partition offset.
                long fatOffset = this._currentPartitionInfo.Offset + (_bootSector.Value.CountOfReservedLogicalSectors * this._currentPartitionInfo.BytesPerSectors);
                // The length is sectors per FAT times bytes per sector, for example 1000 × 512 =
                // 512000 bytes. ReadBootSector accepts a boot sector only if this product fits in
                // an int, so the cast cannot overflow. If the read fails, the method returns null.
                isRead = _vhdReaderInstance.GetDataBufferFromDiskOffset(fatOffset, out _fileAllocationTable, (int)(_bootSector.Value.NumberOfSectorsPerFAT * _bootSector.Value.BytesPerLogicalSector) );
                if (isRead)
                {
                    buffer = _fileAllocationTable;
                }
            }
            return buffer;
        }

        /// <summary>
        /// To create the CSV reports of MFT.
        /// </summary>
        /// <returns></returns>
        private bool CreateCSVReports()
        {
            bool isCreate = false;
            return isCreate;
        }

        /// <summary>
        /// To read a Boot-Record of the Partition.
        /// </summary>
        /// <param name="dataBuffer"></param>
        /// <param name="currentPartitionInfo"></param>
        /// <returns></returns>
        private bool ReadPartitionInfo(ref byte[] dataBuffer, ref PartitionInfo currentPartitionInfo)
        {
            bool isRead = false;
            // ReadBootSector validates the fields and stores the parsed sector in _bootSector,
            // which every later offset calculation reads.
            isRead = ReadBootSector(ref dataBuffer, out this._bootSector);
            if (isRead)
            {
                currentPartitionInfo.BytesPerSectors = this._bootSector.Value.BytesPerLogicalSector;
                currentPartitionInfo.SectorsPerCluster = this._bootSector.Value.LogicalSectorsPerCluster;
                // Derived cluster size in bytes; for example, 512 bytes per sector × 8 sectors per
                // cluster = 4096.
                currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors *
                                                       currentPartitionInfo.SectorsPerCluster;

                uint countOfReservedLogicalSectors = this._bootSector.Value.CountOfReservedLogicalSectors;
                uint NumberOfSectorsPerFAT = this._bootSector.Value.NumberOfSectorsPerFAT;

                byte numberOfCopiesOfFAT = this._bootSector.Value.NumberOfCopiesOfFileAllocationTables;

                long rootDirectoryOffset = -1;
                // Needs _bootSector, which was assigned just above, so this call must stay after
                // ReadBootSector.
                GetRootDirectoryDiskOffset(out rootDirectoryOffset);

                // Only the first 32-byte entry of the root directory is read; the volume label is
                // picked up only if it is that first entry.
                isRead = _vhdReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryOffset, out dataBuffer, 32);

                currentPartitionInfo.PartitionLabel = string.Empty;
                // Byte 11 of a directory entry is its attribute. Masking the low nibble and
                // comparing with 8 matches a volume-label entry but not a long-name entry, whose
                // low nibble is 0x0F. The label is the entry's 11 name bytes decoded as ASCII.
                byte attribute = dataBuffer[11];
                attribute &= 0x0F;
                if(attribute == 8)
                {
                    currentPartitionInfo.PartitionLabel = System.Text.Encoding.ASCII.GetString(dataBuffer, 0, 11);
                }
            }
            _currentPartitionInfo = currentPartitionInfo;
            return isRead;
        }

        /// <summary>
        /// To read a Boot-Record VBR of the Partition.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="bootSector"></param>
        /// <returns></returns>
        private bool ReadBootSector(ref byte[] buffer, out BootSectorOrVBR? bootSector)
        {
            bool isValid = false;
            bootSector = null;
            // Fields are read little-endian at the standard FAT32 offsets: bytes per sector at 11,
            // sectors per cluster at 13, reserved sectors at 14, FAT count at 16, 32-bit sectors
            // per FAT at 36, root cluster at 44, and volume name at 71.
            if (_vhdReaderInstance.IsBootSignatureFound(ref buffer))
            {
                int offset = 0;
                BootSectorOrVBR tempBootSector = new BootSectorOrVBR();
                // The jump instruction occupies 3 bytes, so the offset advances by 3 even though a
                // 4-byte value is read here.
                tempBootSector.JumpInstruction = BitConverter.ToUInt32(buffer, offset);
                offset += 3;

                tempBootSector.OEMName = BitConverter.ToUInt64(buffer, offset);
                offset += sizeof(UInt64);

                tempBootSector.BytesPerLogicalSector = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.LogicalSectorsPerCluster = buffer[offset];
                offset += sizeof(byte);

                tempBootSector.CountOfReservedLogicalSectors = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.NumberOfCopiesOfFileAllocationTables = buffer[offset];
                offset += sizeof(byte);

                tempBootSector.MaximumRootEntries = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.Unused = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.MediaDescriptor = buffer[offset];
                offset += sizeof(byte);

                tempBootSector.SectorsPerFAT = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.SectorsPerTrack = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.NumberOfHeads = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.NumberOfHiddenSectorsInPartition = BitConverter.ToUInt32(buffer, offset);
                offset += sizeof(UInt32);

                tempBootSector.NumberOfSectorsInPartition = BitConverter.ToUInt32(buffer, offset);
                offset += sizeof(UInt32);

                // The 32-bit sectors-per-FAT value at offset 36 is the one used for FAT sizes and
                // data offsets; the 16-bit value read earlier is not used in those calculations.
                tempBootSector.NumberOfSectorsPerFAT = BitConverter.ToUInt32(buffer, offset);
                offset += sizeof(UInt32);

                tempBootSector.Flags = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.VersionOfFAT32Drive = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                // The root directory is an ordinary cluster chain on FAT32; this first cluster is
                // where ReadRootDirectory starts.
                tempBootSector.StartClusterNumberOfRootDirectory = BitConverter.ToUInt32(buffer, offset);
                offset += sizeof(UInt32);

                tempBootSector.FileInformationSectorNumber = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.BackupBootSectorNumber = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                tempBootSector.Reserved = new byte[12];
                Array.Copy(buffer, offset, tempBootSector.Reserved, 0, 12);
                offset += 12;

                tempBootSector.LogicalDriveNumberOfPartition = buffer[offset];
                offset += sizeof(byte);

                tempBootSector.Unused1 = buffer[offset];
                offset += sizeof(byte);

                tempBootSector.ExtendedSignature = buffer[offset];
                offset += sizeof(byte);

                tempBootSector.SerialNumberOfPartition = BitConverter.ToUInt32(buffer, offset);
                offset += sizeof(UInt32);

                tempBootSector.VolumeNameOfPartition = new byte[11];
                Array.Copy(buffer, offset, tempBootSector.VolumeNameOfPartition, 0, 11);
                offset += 11;

                tempBootSector.FATName = BitConverter.ToUInt64(buffer, offset);
                offset += sizeof(UInt64);

                // After the 8-byte file system type name the offset is 90; skipping 420 bytes puts
                // the 16-bit signature at offset 510, the last two bytes of a 512-byte sector.
                offset += 420;

                tempBootSector.BootRecordSignature = BitConverter.ToUInt16(buffer, offset);
                offset += sizeof(UInt16);

                // A zero bytes-per-sector or sectors-per-cluster value would give zero-length
                // clusters. The size check keeps the FAT's byte length within an int, which
                // GetFileAllocationTable casts to. If any check fails, bootSector stays null and
                // the method returns false.
                if (tempBootSector.BytesPerLogicalSector > 0 &&
                    tempBootSector.LogicalSectorsPerCluster > 0 &&
                    (ulong)tempBootSector.NumberOfSectorsPerFAT * tempBootSector.BytesPerLogicalSector <= (ulong)int.MaxValue)
                {
                    bootSector = tempBootSector;

                    isValid = true;
                }
            }
            return isValid;
        }

        /// <summary>
        /// To get the disk offset of the root directory.
        /// </summary>
        /// <param name="rootDirectoryVHDOffset"></param>
        /// <returns></returns>
        private bool GetRootDirectoryDiskOffset(out long rootDirectoryVHDOffset)
        {
            bool isValid = true;
            rootDirectoryVHDOffset = -1;
            // Cluster numbering starts at 2, so the root cluster's index minus 2 counts the data
            // clusters to skip. Example: 32 reserved sectors, 2 FATs of 1000 sectors, root cluster
            // 2, 512-byte sectors gives (32 + 2000 + 0) × 512 = 1,040,384 bytes past the partition
            // offset.
            rootDirectoryVHDOffset = this._currentPartitionInfo.Offset + 
                                     (((long)_bootSector.Value.CountOfReservedLogicalSectors + //  start of FAT is reserved logical sector
                                       (_bootSector.Value.NumberOfCopiesOfFileAllocationTables * _bootSector.Value.NumberOfSectorsPerFAT) + //  skip the file allocation tables
                                       ((_bootSector.Value.StartClusterNumberOfRootDirectory - 2) * _bootSector.Value.LogicalSectorsPerCluster)) * //  the root directory's first cluster
                                      _bootSector.Value.BytesPerLogicalSector);
            return isValid;
        }

        /// <summary>
        /// To create the Root-Folder
        /// </summary>
        /// <returns></returns>
        private bool CreateRootFolder()
        {
            bool isValid = true;
            // The root folder is synthetic and not read from disk. Its node number and parent
            // number are both 0, which RaiseFolderFoundEvent always accepts.
            SysFolder rootFolder = new SysFolder()
            {
                Name = Common.RootFolderName
            };
            rootFolder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + @"\" + rootFolder.Name;
            rootFolder.FolderType = SysFolderType.Root;
            rootFolder.FolderID = new FolderID(_currentPartitionInfo.PartitionID.ReaderId, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString() , RootFolderNodeNumber.ToString())
            {
                FolderNodeNumber = FAT32Reader.RootFolderNodeNumber,
            };
            // Making the root its own parent is what ends the upward walks in ReadPath.
            rootFolder.ParentFolderID = FAT32Reader.RootFolderNodeNumber;

            // Registering through RaiseFolderFoundEvent stores the root in _allFolders under key 0
            // and notifies subscribers like any other folder.
            RaiseFolderFoundEvent(rootFolder);
            return isValid;
        }

        /// <summary>
        /// To create the Orphan-Folder
        /// </summary>
        /// <returns></returns>
        private bool CreateOrphanFolder()
        {
            bool isValid = true;
            // The orphan folder takes node -1. ReadPath uses it as the parent for any item whose
            // recorded parent is not in _allFolders.
            SysFolder orphanFolder = new SysFolder()
            {
                Name = Common.OrphanFolderName
            };
            orphanFolder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + @"\" + orphanFolder.Name;
            orphanFolder.FolderType = SysFolderType.Root;
            orphanFolder.FolderID = new FolderID(_currentPartitionInfo.PartitionID.ReaderId, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), OrphanFolderNodeNumber.ToString())
            {
                FolderNodeNumber = FAT32Reader.OrphanFolderNodeNumber,
            };
            // With the root as its parent, RaiseFolderFoundEvent accepts it right away and it is
            // shown beside the root's own entries.
            orphanFolder.ParentFolderID = FAT32Reader.RootFolderNodeNumber;
            
            RaiseFolderFoundEvent(orphanFolder);
            return isValid;
        }

        /// <summary>
        /// To add the folder node in the collection till its parent-folder node does exist.
        /// </summary>
        /// <param name="folder"></param>
        private void RaiseFolderFoundEvent(SysFolder folder)
        {
            if (folder != null)
            {
                if (this._allFolders == null)
                {
                    this._allFolders = new Dictionary<long, Dictionary<long, object>>();
                }
                // A folder is stored and announced only if it is the root, sits directly under the
                // root, or its parent is already stored. Otherwise it is parked in
                // _allPendingFolders and no event is raised.
                if(folder.FolderID.FolderNodeNumber == FAT32Reader.RootFolderNodeNumber || 
                   folder.ParentFolderID == FAT32Reader.RootFolderNodeNumber ||
                   this._allFolders.ContainsKey(folder.ParentFolderID))
                {
                    AddFolder(folder, ref _allFolders);

                    if (_eFolderFoundEvent != null)
                    {
                        _eFolderFoundEvent(folder);
                    }
                }
                else
                {
                    if (this._allPendingFolders == null)
                    {
                        this._allPendingFolders = new Dictionary<long, SysFolder>();
                    }
                    if (!this._allPendingFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        this._allPendingFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                    }

                    // If a folder with the same node number is already stored, the parked folder
                    // is also recorded as a duplicate.
                    if (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        if (_allDuplicateFolders == null)
                        {
                            _allDuplicateFolders = new Dictionary<long, SysFolder>();
                        }
                        _allDuplicateFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                    }
                }
            }
        }

        /// <summary>
        /// To get the FolderPath of a folder or file
        /// </summary>
        /// <param name="fileSystemItem"></param>
        /// <returns></returns>
        private bool ReadPath(object fileSystemItem)
        {
            bool isRead = false;
            // Builds display paths of the form \<VHD file name>\<partition label>\... by walking
            // parent links through the _allFolders[n][n] self-entries. Callers ignore the return
            // value.
            if (fileSystemItem is SysFolder)
            {
                SysFolder folder = fileSystemItem as SysFolder;
                // Folders directly under the root get their path without a walk. The root itself
                // uses Common.RootFolderPath; any other such folder gets the literal \Root-Folder\
                // segment followed by its name.
                if (folder.ParentFolderID == FAT32Reader.RootFolderNodeNumber)
                {
                    if(folder.FolderID.FolderNodeNumber == FAT32Reader.RootFolderNodeNumber)
                    {
                        folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + Common.RootFolderPath;
                    }
                    else
                    {
                        folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + @"\Root-Folder\" + folder.Name;
                    }
                }
                else
                {
                    isRead = true;
                    string path = "";
                    // The walk starts at the orphan folder unless the real parent is stored, so
                    // items with an unknown parent get paths under the orphan folder.
                    SysFolder parentFolder = _allFolders[FAT32Reader.OrphanFolderNodeNumber][FAT32Reader.OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(folder.ParentFolderID))
                        parentFolder = _allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder;
                    // Each pass prepends the current ancestor's name until the root is reached.
                    // Example: folder C under B under A under the root gives path "\A\B" after two
                    // passes, and then root-path + "\A\B\C".
                    while (isRead)
                    {
                        if (parentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                        {
                            folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + Common.RootFolderPath + path + @"\" + folder.Name;
                            break;
                        }
                        else
                        {
                            path = @"\" + parentFolder.Name + path;
                            if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                            {
                                parentFolder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                            }
                            else
                            {
                                // When an ancestor's parent is not stored, the walk stops and that
                                // ancestor's stored FolderPath is used as the prefix instead of
                                // continuing upward.
                                folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + @"\"  + parentFolder.FolderPath + @"\" + folder.Name;
                                break;
                            }
                        }
                    }
                    isRead = true;
                }
            }
            else if (fileSystemItem is SysFile)
            {
                SysFile file = fileSystemItem as SysFile;
                // For files the walk starts one level higher: the parent folder's name is added
                // explicitly, and the loop collects the names above it.
                SysFolder parentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                if (_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    parentFolder = _allFolders[file.FileID.ParentFolderID.FolderNodeNumber][file.FileID.ParentFolderID.FolderNodeNumber] as SysFolder;
                }

                // A file in the root itself gets "\Root-Folder\name". A file in a folder directly
                // under the root gets "\Root-Folder\folder\name".
                if (parentFolder.ParentFolderID == FAT32Reader.RootFolderNodeNumber)
                {
                    if (parentFolder.FolderID.FolderNodeNumber == FAT32Reader.RootFolderNodeNumber)
                    {
                        file.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + @"\Root-Folder\" + file.Name;
                    }
                    else
                    {
                        file.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + @"\Root-Folder\" + parentFolder.Name + @"\" + file.Name;
                    }
                }
                else
                {
                    isRead = true;
                    string path = "";
                    SysFolder grandParentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                        grandParentFolder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                    while (isRead)
                    {
                        if (grandParentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                        {
                            file.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + Common.RootFolderPath + path + @"\" + parentFolder.Name + @"\" + file.Name;
                            break;
                        }
                        else
                        {
                            path = @"\" + grandParentFolder.Name + path;
                            if (_allFolders.ContainsKey(grandParentFolder.ParentFolderID))
                            {
                                grandParentFolder = _allFolders[grandParentFolder.ParentFolderID][grandParentFolder.ParentFolderID] as SysFolder;
                            }
                            else
                            {
                                file.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + _currentPartitionInfo.PartitionLabel + @"\" + grandParentFolder.FolderPath + @"\" + file.Name;
                                break;
                            }
                        }
                    }
                    isRead = true;
                }
                if (file.FilePath == null )
                {
                    file.FilePath = new List<string>();
                }
                // A file's FolderPath ends with the file's own name. Each call appends that full
                // path to FilePath, so a file passed through here twice would list its path twice.
                file.FilePath.Add(file.FolderPath);
            }
            return isRead;
        }
        
        /// <summary>
        /// To add the folder node in the collection.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="allFolders"></param>
        private bool AddFolder(SysFolder folder, ref Dictionary<long, Dictionary<long, object>> allFolders)
        {
            bool isAdded = false;
            if (folder != null)
            {
                if (allFolders == null)
                {
                    allFolders = new Dictionary<long, Dictionary<long, object>>();
                }
                if (folder.FolderID.FolderNodeNumber == FAT32Reader.RootFolderNodeNumber)
                {
                    folder.Name = Common.RootFolderName;
                }
                // The path is computed before any renumbering below, so it does not depend on the
                // final node number.
                ReadPath(folder);
                // On a clash the folder takes fresh numbers from _nodeIterator. This changes the
                // caller's FolderID, which is why ReadDirectoryFromFATEntry reads the node number
                // only after this runs.
                while (allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    folder.FolderID.FolderNodeNumber = _nodeIterator++;
                }
                // After the loop the number is free, so this adds a null placeholder that is then
                // replaced with a new child dictionary.
                if (!_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    _allFolders.Add(folder.FolderID.FolderNodeNumber, null);
                }

                if (allFolders[folder.FolderID.FolderNodeNumber] == null)
                {
                    allFolders[folder.FolderID.FolderNodeNumber] = new Dictionary<long, object>();
                }

                // The folder is stored inside its own child dictionary under its own number; this
                // is the self-entry that ReadPath and GetFolderObjects look up.
                allFolders[folder.FolderID.FolderNodeNumber].Add(folder.FolderID.FolderNodeNumber, folder);
                isAdded = true;
            }
            return isAdded;
        }

        /// <summary>
        /// To add the file node in the collection.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="allFiles"></param>
        private bool AddFile(SysFile file, ref HashSet<long> allFiles)
        {
            bool isAdded = false;
            if (file != null)
            {
                if (allFiles == null)
                {
                    allFiles = new HashSet<long>();
                }
                if (file.FilePath == null)
                {
                    file.FilePath = new List<string>();
                }
                // The path is built before the file is stored, so it reflects the parent folders
                // known at this point.
                ReadPath(file);
                // Renumbers the file if its node number is already in the given set, using the
                // same counter that folders use.
                while (allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _nodeIterator++;
                }

                // Creates the parent's child dictionary if it is missing. Files are stored under
                // their parent's key, not under a key of their own.
                if (!_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    _allFolders.Add(file.FileID.ParentFolderID.FolderNodeNumber, null);
                }

                if (_allFolders[file.FileID.ParentFolderID.FolderNodeNumber] == null)
                {
                    _allFolders[file.FileID.ParentFolderID.FolderNodeNumber] = new Dictionary<long, object>();
                }


                _allFolders[file.FileID.ParentFolderID.FolderNodeNumber].Add(file.FileID.FileNodeNumber, file);

                isAdded = true;
            }
            return isAdded;
        }

        /// <summary>
        /// To startup the reading process of FAT32 partition information, with the entry (index) 0.
        /// </summary>
        /// <returns></returns>
        private bool ReadRootDirectory()
        {
            bool isRead = false;
            long rootDirectoryDiskOffset;
            isRead = GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
            if (isRead)
            {
                byte[] buffer = null;
                // Only the root's first cluster is read here; ReadAllEntries follows the rest of
                // the chain through the FAT.
                isRead = _vhdReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryDiskOffset, out buffer, (int)this._currentPartitionInfo.BytesPerCluster);
                if (isRead)
                {
                    // The root's node number 0 becomes the parent of every entry in this
                    // directory. Entries here inherit no deleted state.
                    isRead = ReadAllEntries(ref buffer, RootFolderNodeNumber, _bootSector.Value.StartClusterNumberOfRootDirectory, false);
                }
            }
            return isRead;
        }

        /// <summary>
        /// To process any pending (by parent-folder node number) folders at last, after reading all files from known partition.
        /// </summary>
        /// <param name="pendingFolders"></param>
        /// <returns></returns>
        private bool ProcessPendingFolders(Dictionary<long, SysFolder> pendingFolders, Dictionary<long, uint> pendingFoldersCluster)
        {
            bool isProcess = true;
            SysFolder folder = null;
            long folderNodeNumber = -1;

            uint clusterNumber = 0;

            // Progress counts from 1 against the initial queue size plus one. Example with 3
            // folders queued: total 4, the first pass reports 2×100/4 = 50, then 75, and 100 is
            // reported as 90. Folders found while draining make the queue longer than the total,
            // and values above 100 are not reported.
            int progressValue = 1;
            int totalFolders = 1;
            if(pendingFolders != null && pendingFolders.Count > 0)
            {
                totalFolders = pendingFolders.Count + 1;
            }

            #region Check & Process pending folders

            int percent = 0;
            while (pendingFolders != null && pendingFolders.Count > 0)
            {
                if(_isStopScan)
                {
                    break;
                }
                
                #region Update Progress

                progressValue++;
                percent = (int)((progressValue * 100.0) / totalFolders);
                if (_eUpdatePercent != null && percent >= 0 && percent <= 100)
                {
                    if (percent == 100)
                    {
                        percent = 90;
                    }
                    _eUpdatePercent(percent);
                }
                #endregion
                // Takes the last key in the dictionary's current enumeration order and removes
                // that folder and its cluster entry before reading it, so folders added during the
                // read join the same queue.
                folderNodeNumber = pendingFolders.Keys.ElementAt(pendingFolders.Keys.Count - 1);
                if (pendingFolders.ContainsKey(folderNodeNumber))
                {
                    folder = pendingFolders[folderNodeNumber];
                    isProcess = pendingFolders.Remove(folder.FolderID.FolderNodeNumber);
                }

                if (pendingFoldersCluster != null && 
                    pendingFoldersCluster.Count > 0 &&
                    pendingFoldersCluster.ContainsKey(folderNodeNumber))
                {
                    clusterNumber = pendingFoldersCluster[folderNodeNumber];
                    isProcess = pendingFoldersCluster.Remove(folderNodeNumber);
                }

                // Cluster 0 and end-of-chain values have no directory data, so such folders are
                // dropped without reading. The clusterNumber variable carries over from the
                // previous pass when no cluster entry exists for this node.
                if (!IsClusterChainEnd(clusterNumber))
                {
                    if (_allProcessedFolderNodeNumbers == null)
                    {
                        _allProcessedFolderNodeNumbers = new List<long>();
                    }

                    // Recording the node number before reading ensures a folder queued more than
                    // once is read only once per scan.
                    if (!_allProcessedFolderNodeNumbers.Contains(folderNodeNumber))
                    {
                        _allProcessedFolderNodeNumbers.Add(folderNodeNumber);
                        long offset = -1;
                        isProcess = GetDiskOffsetFrom(clusterNumber, out offset);
                        if (isProcess)
                        {
                            byte[] buffer = null;
                            isProcess = _vhdReaderInstance.GetDataBufferFromDiskOffset(offset, out buffer, (int)this._currentPartitionInfo.BytesPerCluster);
                            if (isProcess)
                            {
                                // Passing the folder's deleted flag marks every entry inside a
                                // deleted folder as deleted too. The result reflects only this
                                // read, so the method returns the outcome of the last folder
                                // processed.
                                isProcess = ReadAllEntries(ref buffer, folderNodeNumber, clusterNumber, folder.Deleted);
                            }
                        }
                    }
                }
            }

            #endregion
            return isProcess;
        }

        /// <summary>
        /// To get the offset on VHD of the Partition, to jump on particular (any) cluster.
        /// </summary>
        /// <param name="startClusterNumber"></param>
        /// <param name="diskOffset"></param>
        /// <returns></returns>
        private bool GetDiskOffsetFrom(uint startClusterNumber, out long diskOffset)
        {
            bool isValid = true;
            diskOffset = -1;
            // Same layout formula as GetRootDirectoryDiskOffset, for any cluster at least 2.
            // Example with 32 reserved sectors, 2 FATs of 1000 sectors, 8 sectors per cluster and
            // 512-byte sectors: cluster 5 gives (32 + 2000 + 3×8) × 512 = 1,052,672 bytes past the
            // partition offset.
            diskOffset = this._currentPartitionInfo.Offset + 
                         (((long)_bootSector.Value.CountOfReservedLogicalSectors + //  start of FAT is reserved logical sector
                           (_bootSector.Value.NumberOfCopiesOfFileAllocationTables * _bootSector.Value.NumberOfSectorsPerFAT) + //  skip the file allocation tables
                           ((startClusterNumber - 2) * _bootSector.Value.LogicalSectorsPerCluster)) * //  skip the root directory and start
                                                                                                      //  the offset in the 2nd logical cluster
                          _bootSector.Value.BytesPerLogicalSector);
            return isValid;
        }

        /// <summary>
        /// To convert the normal file into VHD_Data_Run (from normal partition to virtual disk), by the flow as ConvertFAT32FileClustersChainToVHDDataRuns -> ReadVHDDataRun.
        /// </summary>
        /// <param name="currentFile"></param>
        /// <param name="dataRuns"></param>
        /// <returns></returns>
        private bool ConvertFAT32FileClustersChainToVHDDataRuns(SysFile currentFile, out List<DataRunAttribute> dataRuns)
        {
            bool isConverted = true;
            dataRuns = null;
            long totalSize = 0;
            // ReaderStream holds the file's first cluster number, stored there by
            // ReadFileFromFATEntry.
            uint currentClusterNumber = (uint)currentFile.ReaderStream;
            // One run per cluster until the clusters cover the file's size. A zero-size file makes
            // no runs, leaves dataRuns null and returns true.
            while (totalSize < currentFile.ActualSize)
            {
                long diskOffset = -1;
                isConverted = GetDiskOffsetFrom(currentClusterNumber, out diskOffset);
                totalSize += this._currentPartitionInfo.BytesPerCluster;
                DataRunAttribute dataRunActualSize = new DataRunAttribute()
                {
                    VCNOffset = diskOffset,
                    ClusterLength = this._currentPartitionInfo.BytesPerCluster,
                };

                // The last run is trimmed to the bytes actually used. Example: size 10000 with
                // 4096-byte clusters gives runs of 4096, 4096 and 12288 − 10000 = 2288 less than
                // 4096, which is 1808.
                if (totalSize > currentFile.ActualSize)
                {
                    long overStep = totalSize - currentFile.ActualSize;
                    if (overStep > 0)
                        dataRunActualSize.ClusterLength = dataRunActualSize.ClusterLength - overStep;
                }
                
                if (dataRuns == null)
                {
                    dataRuns = new List<DataRunAttribute>();
                }
                
                // Each disk run is split into VHD-image ranges before it is stored.
                ReadVHDDataRun(ref dataRunActualSize);
                dataRuns.Add(dataRunActualSize);
                // Live files follow the FAT chain. For deleted files the next cluster is simply
                // the following cluster number, so their data is assumed to be contiguous.
                if(!currentFile.Deleted)
                {
                    isConverted = ReadNextClusterFromFAT(currentClusterNumber, out currentClusterNumber);
                }
                else
                {
                    currentClusterNumber++;
                }
                if (!isConverted)
                {
                    break;
                }
            }
            return isConverted;
        }

        /// <summary>
        /// To read each Data_Run in VHD from File_Allocation-Table and Partition each one conversion to VHD_DataRun
        /// </summary>
        /// <param name="currentDataRunAttribute"></param>
        /// <returns></returns>
        private bool ReadVHDDataRun(ref DataRunAttribute currentDataRunAttribute)
        {
            bool isRead = false;
            // For dynamic images the disk offset is split into a BAT index and a position inside
            // that block. The image offset is the BAT entry in sectors times the sector size, plus
            // the footer's DataOffset, plus the in-block position.
            if (_vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Dynamic)
            {
                int iBATIndex = _vhdReaderInstance.GetBATIndex(currentDataRunAttribute.VCNOffset);
                int offsetInBlock = (int)(currentDataRunAttribute.VCNOffset % _vhdReaderInstance.BlockSize);
                if (iBATIndex < _vhdReaderInstance.BlockAllocationTable.Length && iBATIndex >= 0)
                {
                    isRead = true;
                    ulong iOffset = (ulong)_vhdReaderInstance.BlockAllocationTable[iBATIndex] * VHDReader.SectorSize;
                    long lDiskVCNOffset = (long)iOffset + _vhdReaderInstance.Footer.Value.DataOffset;
                    lDiskVCNOffset = lDiskVCNOffset + offsetInBlock;
                    // A BAT entry marked unallocated has no data in the image; -1 records that
                    // range.
                    if (_vhdReaderInstance.BlockAllocationTable[iBATIndex] == VHDReader.UnallocatedBlock)
                        lDiskVCNOffset = -1;
                    long lTotalDataRun = 0;
				    // Each piece runs to the end of its block, and later pieces start at the
				    // beginning of the next BAT entry. Example with 2,097,152-byte blocks,
				    // in-block position 2,095,104 and a 4096-byte run: the first piece is 2048
				    // bytes, the second is a full block, and the total of 2,099,200 oversteps by
				    // 2,095,104, which is taken off the last piece's length.
				    do
				    {
					    int iClusterLength = (int)_vhdReaderInstance.BlockSize - offsetInBlock;
					    lTotalDataRun += iClusterLength;
					    if (currentDataRunAttribute.VHDDataRuns == null)
					    {
						    currentDataRunAttribute.VHDDataRuns = new List<DataRunAttribute>();
					    }

					    DataRunAttribute vhdDataRun = new DataRunAttribute()
					    {
						    VCNOffset = lDiskVCNOffset,
						    ClusterLength = iClusterLength
					    };

					    currentDataRunAttribute.VHDDataRuns.Add(vhdDataRun);

					    // Stops early at the end of the BAT, so a run reaching past the table
					    // keeps only the pieces found so far.
					    iBATIndex++;
					    if (iBATIndex >= _vhdReaderInstance.BlockAllocationTable.Length || iBATIndex < 0)
						    break;

                        iOffset = (ulong)_vhdReaderInstance.BlockAllocationTable[iBATIndex] * VHDReader.SectorSize;
					    lDiskVCNOffset = (long)iOffset + _vhdReaderInstance.Footer.Value.DataOffset;
					    if (_vhdReaderInstance.BlockAllocationTable[iBATIndex] == VHDReader.UnallocatedBlock)
						    lDiskVCNOffset = -1;
					    offsetInBlock = 0;
				    }
                    while (lTotalDataRun < currentDataRunAttribute.ClusterLength);
				    if (lTotalDataRun > currentDataRunAttribute.ClusterLength)
				    {
					    long lOverStepped = lTotalDataRun - currentDataRunAttribute.ClusterLength;
					    if (lOverStepped > 0)
					    {
						    if (currentDataRunAttribute.VHDDataRuns != null && currentDataRunAttribute.VHDDataRuns.Count > 0)
						    {
							    DataRunAttribute lastDRA = currentDataRunAttribute.VHDDataRuns[currentDataRunAttribute.VHDDataRuns.Count - 1];
							    lastDRA.ClusterLength = lastDRA.ClusterLength - lOverStepped;
						    }
					    }
				    }
                }
            }
            else if (_vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Fixed)
            {
                // A fixed image stores the disk linearly, so the run is listed as its own single
                // VHD range with the offset unchanged.
                if (currentDataRunAttribute.VHDDataRuns == null)
                {   
                    currentDataRunAttribute.VHDDataRuns = new List<DataRunAttribute>();
                }
                currentDataRunAttribute.VHDDataRuns.Add(currentDataRunAttribute);
                isRead = true;
            }

            return isRead;
        }

        /// <summary>
        /// To convert list of disk_data_runs to vhd_data_runs to reslove over-partitioned clusters. (no usage now)
        /// </summary>
        /// <param name="diskDataRuns"></param>
        /// <param name="vhdDataRuns"></param>
        /// <returns></returns>
        private bool ConvertDataRunsToVHDDataRuns(List<DataRunAttribute> diskDataRuns, out List<DataRunAttribute> vhdDataRuns)
        {
            bool isConverted = false;
            vhdDataRuns = null;
            if (diskDataRuns != null && diskDataRuns.Count > 0)
            {
                while (diskDataRuns.Count > 0)
                {
                    DataRunAttribute currentDataRun = new DataRunAttribute();
                    DataRunAttribute diskDataRun = diskDataRuns[0];
                    int iBATIndex = _vhdReaderInstance.GetBATIndex(diskDataRun.VCNOffset);
                    long lDiskVCNOffset = 0;
                    int offsetInBlock = (int)(diskDataRun.VCNOffset % _vhdReaderInstance.BlockSize);

                    if (vhdDataRuns == null)
                    {
                        vhdDataRuns = new List<DataRunAttribute>();
                    }
                    
                    if (offsetInBlock + diskDataRun.ClusterLength <= _vhdReaderInstance.BlockSize)
                    {
                        currentDataRun.VCNOffset = lDiskVCNOffset + offsetInBlock;
                        currentDataRun.ClusterLength = diskDataRun.ClusterLength;
                        vhdDataRuns.Add(currentDataRun);
                    }
                    else
                    {
                        currentDataRun.VCNOffset = lDiskVCNOffset + offsetInBlock;
                        currentDataRun.ClusterLength = _vhdReaderInstance.BlockSize - offsetInBlock;
                        vhdDataRuns.Add(currentDataRun);
                        DataRunAttribute destDataRun = new DataRunAttribute();
                        iBATIndex++;
                        iBATIndex += iBATIndex / _vhdReaderInstance.GetChunckRatio();
                        destDataRun.VCNOffset = lDiskVCNOffset;
                        destDataRun.ClusterLength = diskDataRun.ClusterLength - currentDataRun.ClusterLength;
                        vhdDataRuns.Add(destDataRun);
                    }
                    diskDataRuns.RemoveAt(0);
                }
            }
            return isConverted;
        }
        
        /// <summary>
        /// To read next cluster number from FAT to read Data_runs
        /// </summary>
        /// <param name="startClusterNumber"></param>
        /// <param name="nextClusterNumber"></param>
        /// <returns></returns>
        private bool ReadNextClusterFromFAT(uint startClusterNumber, out uint nextClusterNumber)
        {
            bool isRead = false;
            // Preset to the end marker so a failed read also ends any walk that checks
            // IsClusterChainEnd.
            nextClusterNumber = EndOfClusterChain2;
            byte[] fileAllocationTableData = GetFileAllocationTable();
            if (fileAllocationTableData != null && fileAllocationTableData.Length > 0)
            {
                // Each FAT32 entry is 4 bytes; for example, cluster 5's entry is bytes 20 to 23.
                // Entries past the table's end leave the end marker and return false.
                int offset = ((int)startClusterNumber * 4);
                if (fileAllocationTableData.Length >= (offset + 4))
                {
                    nextClusterNumber = BitConverter.ToUInt32(fileAllocationTableData, offset) & EndOfClusterChain1;
                    isRead = true;
                }
            }
            return isRead;
        }

        /// <summary>
        /// To read each file / folder entries from FAT in serialized manner.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="parentNodeNumber"></param>
        /// <param name="currentClusterNumber"></param>
        /// <returns></returns>
        private bool ReadAllEntries(ref byte[] buffer, long parentNodeNumber, uint currentClusterNumber, bool isDeleted, 
                                    bool isOtherCluster = false, bool isLongName = false)
        {
            bool isRead = true;
            if (buffer != null && buffer.Length > 0)
            {
                int offset = 0;
                string name = string.Empty;
                // A long name carried over from the previous cluster continues from PartialName.
                // Otherwise the partial name is cleared for a fresh directory.
                if (isLongName)
                {
                    name = PartialName;
                }
                else
                {
                    PartialName = string.Empty;
                }
                // The visited-cluster set is rebuilt only when a new directory starts.
                // Continuation calls keep it so that cycles across the whole chain are detected.
                if (!isOtherCluster || _directoryChainClusters == null)
                {
                    _directoryChainClusters = new HashSet<uint>();
                }
                _directoryChainClusters.Add(currentClusterNumber);
                // Directory entries are 32 bytes; a trailing fragment smaller than an entry is
                // ignored.
                while (offset + 32 <= buffer.Length)
                {
                    if(_isStopScan)
                    {
                        break;
                    }
                    // The first cluster of a non-root directory is rejected only when none of
                    // bytes 0, 32 and 33 is a dot. This screens out clusters that do not begin
                    // with the "." and ".." entries, and the method returns false without reading
                    // them.
                    if (!isOtherCluster && offset == 0 &&
                        parentNodeNumber != RootFolderNodeNumber &&
                        buffer[offset] != '.' &&
                        buffer[offset + 32] != '.' &&
                        buffer[offset + 32 + 1] != '.')
                    {
                        isRead = false;
                        return isRead;
                    }
                    // A "." entry followed by a ".." entry is skipped as a pair, 64 bytes at once.
                    // The check applies at any position, not only at the start.
                    if (buffer[offset] == '.' &&
                        buffer[offset + 32] == '.' &&
                        buffer[offset + 32 + 1] == '.')
                    {
                        offset += 64;
                    }
                    else
                    {
                        // The offset moves to the attribute byte (entry + 11). Each branch below
                        // moves it back and then forward 32 to the next entry.
                        offset += 11;
                        // A first byte of 0 ends the directory; no later entries are read and the
                        // next cluster is not fetched.
                        if ((buffer[offset - 11] == 0x00))
                        {
                            break;
                        }
                        else if (buffer[offset] == 0x08)
                        {
                            // An attribute of exactly 0x08 is a volume label and produces no item.
                            offset -= 11;
                            offset += 32;
                        }
                        else if ((buffer[offset] & 0x0F) == 0x0F)
                        {
                            // Long-name entries hold 13 UTF-16 characters: 5 at bytes 1–10, 6 at
                            // 14–25 and 2 at 28–31. 0xFFFF padding and trailing zeros are dropped.
                            offset -= 11;
                            string namePart = "";
                            if (name == null)
                            {
                                name = "";
                            }
                            byte[] partialNameData = new byte[10];
                            Array.Copy(buffer, offset + 1, partialNameData, 0, 10);
                            Replace(ref partialNameData, 0xFF, 0x00);
                            namePart += System.Text.Encoding.Unicode.GetString(partialNameData).TrimEnd('\0');
                            partialNameData = null;
                            partialNameData = new byte[12];
                            Array.Copy(buffer, offset + 14, partialNameData, 0, 12);
                            Replace(ref partialNameData, 0xFF, 0x00);
                            namePart += System.Text.Encoding.Unicode.GetString(partialNameData).TrimEnd('\0');
                            partialNameData = null;
                            partialNameData = new byte[4];
                            Array.Copy(buffer, offset + 28, partialNameData, 0, 4);
                            Replace(ref partialNameData, 0xFF, 0x00);
                            namePart += System.Text.Encoding.Unicode.GetString(partialNameData).TrimEnd('\0');
                            namePart = namePart.Replace("\0", String.Empty);
                            partialNameData = null;
                            // Long-name entries appear in reverse order before their short entry,
                            // so each piece is prepended. Example for "LongFileName.txt": the
                            // entry holding "txt" comes first, then "LongFileName.", which
                            // together give the full name.
                            name = namePart + name;
                            PartialName = name;
                            offset += 32;
                            isLongName = true;
                        }
                        else if ((buffer[offset] & 0x10) == 0x10)
                        {
                            // The directory bit is checked only after the long-name test, because
                            // long-name entries also have bit 0x10 set in their 0x0F pattern.
                            // After the item is read, the collected long name is dropped so it is
                            // not reused.
                            isRead = ReadDirectoryFromFATEntry(offset, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            isLongName = false; name = null;
                            offset -= 11;
                            offset += 32;
                        }
                        else
                        {
                            // Any other attribute is read as a file, including entries whose first
                            // byte is 0xE5.
                            isRead = ReadFileFromFATEntry(offset, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            isLongName = false; name = null;
                            offset -= 11;
                            offset += 32;
                        }                        
                    }
                }

                // Only when the loop ran to the end of the buffer is the next cluster of the same
                // directory read. An end entry or a stop request leaves the offset short of the
                // end.
                if (offset >= buffer.Length)
                {
                    uint nextClusterNumber = EndOfClusterChain1;
                    isRead = ReadNextClusterFromFAT(currentClusterNumber, out nextClusterNumber);
                    // Continuation stops at an end-of-chain value, at a free (0) entry, or at a
                    // cluster already visited in this directory.
                    if (!IsClusterChainEnd(nextClusterNumber) && !_directoryChainClusters.Contains(nextClusterNumber))
                    {
                        long diskOffset = -1;
                        isRead = GetDiskOffsetFrom(nextClusterNumber, out diskOffset);
                        if (isRead)
                        {
                            isRead = _vhdReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out buffer, (int)this._currentPartitionInfo.BytesPerCluster);
                            if (isRead)
                            {
                                // Recursion continues the same directory with the carried
                                // long-name state. Its result is not used, so isRead reports only
                                // the read of this next cluster.
                                ReadAllEntries(ref buffer, parentNodeNumber, nextClusterNumber, isDeleted, true, isLongName);
                            }
                        }
                    }
                }
            }
                        
            return isRead;
        }

        /// <summary>
        /// To check the cluster number is end of cluster chain or not.
        /// </summary>
        /// <param name="nextClusterNumber"></param>
        /// <returns></returns>
        private bool IsClusterChainEnd(uint nextClusterNumber)
        {
            bool isEnd = false;
            // FAT32 values 0x0FFFFFF8 and above end a chain. 0 marks a free cluster, so it is
            // treated as an end as well.
            if (nextClusterNumber >= EndOfClusterChain32 || nextClusterNumber == 0)
            {
                isEnd = true;
            }
            return isEnd;
        }

        /// <summary>
        /// To resolve the cluster conversion problem (Unicode name)
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="find"></param>
        /// <param name="replace"></param>
        /// <returns></returns>
        private bool Replace(ref byte[] buffer, byte find = 0xFF, byte replace = 0x00)
        {
            bool isReplaced = false;
            if(buffer != null && buffer.Length > 0)
            {
                // Only a full 0xFF 0xFF pair, the padding of unused long-name characters, is
                // zeroed. A character such as U+00FF (bytes FF 00) is left alone. Callers ignore
                // the return value.
                for (int i = 0; i + 1 < buffer.Length; i += 2)
                {
                    if (buffer[i] == find && buffer[i + 1] == find)
                    {
                        buffer[i] = buffer[i + 1] = replace;
                        isReplaced = true;
                    }     
                }
            }
            return isReplaced;
        }

        /// <summary>
        /// To parse a directory entry as SysFile model
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="parentNodeNumber"></param>
        private bool ReadFileFromFATEntry(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool isRead = true;
            // Callers pass the attribute-byte position, so 11 is subtracted to get back to the
            // entry's start.
            startIndex -= 11;
            SysFile file = new SysFile();
            // A first byte of 0xE5 marks this entry as deleted; otherwise the entry inherits the
            // deleted state of its directory.
            if ( 0xE5 == buffer[startIndex] )
            {
                file.Deleted = true;
            }
            else
            {
                file.Deleted = isDeleted;
            }
            
            file.FileID = new FileID();
            // The node number comes from the shared counter and may still change in AddFile if it
            // clashes.
            file.FileID.FileNodeNumber = _nodeIterator;
            file.FileID.ParentFolderID = new FolderID(_currentPartitionInfo.PartitionID.ReaderId, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), parentNodeNumber.ToString());
            _nodeIterator++;

            // The long name is trimmed. Without one, Name stays empty here and ValidateName fills
            // it from the short name.
            if (isLongName)
            {
                file.Name = name.Trim();
            }

            // The short name is the 8 name bytes and the 3 extension bytes, each trimmed and
            // joined with a dot, so it is never empty, and a file without an extension gets a
            // trailing dot. A deleted entry's 0xE5 byte decodes as '?' under ASCII.
            file.ShortName = System.Text.Encoding.ASCII.GetString(buffer, startIndex, 8).Trim() + "." + System.Text.Encoding.ASCII.GetString(buffer, startIndex + 8, 3).Trim();
            // Because the short name always contains a dot, a file without a long name is named
            // after its short name, never with a generated name.
            ValidateName(file);
            file.Attributes = buffer[startIndex + 11];
            ushort cTime = BitConverter.ToUInt16(buffer, startIndex + 14);
            ushort cDate = BitConverter.ToUInt16(buffer, startIndex + 16);
            // Date fields: year − 1980 in bits 15–9, month in bits 8–5 (mask 480), day in bits
            // 4–0. Time fields: hours in bits 15–11, minutes in bits 10–5 (mask 2016), two-second
            // units in bits 4–0. Example time 0x6A45 gives 13:18:10. Only a zero date maps to
            // MinValue; any other value must decode to a valid date or the DateTime constructor
            // throws.
            file.Created = cDate == 0 ? DateTime.MinValue : new DateTime((cDate >> 9) + 1980, (cDate & 480) >> 5, cDate & 31, cTime >> 11, (cTime & 2016) >> 5, (cTime & 31) * 2);

            ushort laTime = BitConverter.ToUInt16(buffer, startIndex + 18);
            // The 16-bit value at offset 18 is decoded as a date only, with the time set to
            // midnight.
            file.LastAccess = laTime == 0 ? DateTime.MinValue : new DateTime((laTime >> 9) + 1980, (laTime & 480) >> 5, laTime & 31, 0, 0, 0);

            ushort mTime = BitConverter.ToUInt16(buffer, startIndex + 22);
            ushort mDate = BitConverter.ToUInt16(buffer, startIndex + 24);
            file.Modified = mDate == 0 ? DateTime.MinValue : new DateTime((mDate >> 9) + 1980, (mDate & 480) >> 5, mDate & 31, mTime >> 11, (mTime & 2016) >> 5, (mTime & 31) * 2);
            // The first cluster is split: the high word is at offset 20 and the low word at 26.
            // Example: high 0x0001 and low 0x0002 give 0x00010002 = 65538.
            uint firstFileClusterByte = (uint)BitConverter.ToUInt16(buffer, startIndex + 20) << 16;
            firstFileClusterByte += BitConverter.ToUInt16(buffer, startIndex + 26);
            file.ReaderStream = firstFileClusterByte;

            // The size field is 32 bits, so files are at most 4 GiB − 1 bytes. The same value is
            // stored as both actual size and size on disk.
            ulong size = BitConverter.ToUInt32(buffer, startIndex + 28);
            file.ActualSize = file.SizeOnDisk = (long)size;
            file.IsDataResident = false;
            List<DataRunAttribute> VMReaderStream;
            // Mapping the file's clusters to image ranges needs ReaderStream and ActualSize, both
            // set just above. Its result becomes this method's return value.
            isRead = ConvertFAT32FileClustersChainToVHDDataRuns(file, out VMReaderStream);
            file.VMReaderStream = VMReaderStream;
            // IsShown accepts every item, so every parsed file is passed on.
            if (IsShown(file))
            {
                RaiseFileFoundEvent(file);
            }
            return isRead;
        }

        /// <summary>
        /// To parse a directory entry as SysFolder model
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="parentNodeNumber"></param>
        private bool ReadDirectoryFromFATEntry(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool isRead = true;
            // Like the file parser, the index arrives at the attribute byte and is moved back to
            // the entry's start.
            startIndex -= 11;
            SysFolder folder = new SysFolder();
            if (0xE5 == buffer[startIndex])
            {
                folder.Deleted = true;
            }
            else
            {
                folder.Deleted = isDeleted;
            }
            folder.ParentFolderID = parentNodeNumber;
            // The node number is taken and the counter advanced before the folder is stored. This
            // number becomes the parent number for the entries inside this directory.
            folder.FolderID = new FolderID(_currentPartitionInfo.PartitionID.ReaderId, _currentPartitionInfo.Offset.ToString(), _nodeIterator.ToString());
            folder.FolderID.FolderNodeNumber = _nodeIterator;
            folder.FolderID.PartitionID = _currentPartitionInfo.PartitionID;
            _nodeIterator++;

            if (isLongName)
            {
                folder.Name = name; 
            }

            // The short name is the 11 raw bytes trimmed, with no dot inserted. If they are all
            // spaces it is empty, and ValidateName then generates a name.
            folder.ShortName = System.Text.Encoding.ASCII.GetString(buffer, startIndex, 11).Trim();
            ValidateName(folder);
            folder.Attributes = buffer[startIndex + 11];
            ushort cTime = BitConverter.ToUInt16(buffer, startIndex + 14);
            ushort cDate = BitConverter.ToUInt16(buffer, startIndex + 16);
            folder.Created = cDate == 0 ? DateTime.MinValue : new DateTime((cDate >> 9) + 1980, (cDate & 480) >> 5, cDate & 31, cTime >> 11, (cTime & 2016) >> 5, (cTime & 31) * 2);

            ushort laTime = BitConverter.ToUInt16(buffer, startIndex + 18);
            folder.LastAccess = laTime == 0 ? DateTime.MinValue : new DateTime((laTime >> 9) + 1980, (laTime & 480) >> 5, laTime & 31, 0, 0, 0);

            ushort mTime = BitConverter.ToUInt16(buffer, startIndex + 22);
            ushort mDate = BitConverter.ToUInt16(buffer, startIndex + 24);
            folder.Modified = mDate == 0 ? DateTime.MinValue : new DateTime((mDate >> 9) + 1980, (mDate & 480) >> 5, mDate & 31, mTime >> 11, (mTime & 2016) >> 5, (mTime & 31) * 2);
            // The first cluster is assembled from the high word at offset 20 and the low word at
            // 26, as for files.
            long firstFileClusterByte = (long)BitConverter.ToUInt16(buffer, startIndex + 20) << 16;
            firstFileClusterByte += BitConverter.ToUInt16(buffer, startIndex + 26);
            // The folder is queued only after RaiseFolderFoundEvent, because AddFolder may
            // renumber it, and the queue must use the final node number.
            if (IsShown(folder))
            {
                RaiseFolderFoundEvent(folder);

                AddFolderToPendingState(folder, (uint) firstFileClusterByte);
            }
            return isRead;
        }

        /// <summary>
        /// To set the temporary name based on NoNameFileName field
        /// </summary>
        /// <param name="fileSystemItem"></param>
        /// <returns></returns>
        private void ValidateName(object fileSystemItem)
        {
            // Fills an empty Name from ShortName. If ShortName is also empty, both get the
            // generated "NoName" name with an increasing counter, such as NoName1 and then
            // NoName2.
            if (fileSystemItem is SysFile && string.IsNullOrEmpty((fileSystemItem as SysFile).Name))
            {
                if(string.IsNullOrEmpty((fileSystemItem as SysFile).ShortName))
                {
                    (fileSystemItem as SysFile).Name =(fileSystemItem as SysFile).ShortName = NoNameFileName + ++_noNameFileIterator;
                }
                else
                {
                    (fileSystemItem as SysFile).Name = (fileSystemItem as SysFile).ShortName;
                }
            }
            if (fileSystemItem is SysFolder && string.IsNullOrEmpty((fileSystemItem as SysFolder).Name))
            {
                if (string.IsNullOrEmpty((fileSystemItem as SysFolder).ShortName))
                {
                    (fileSystemItem as SysFolder).Name =(fileSystemItem as SysFolder).ShortName = NoNameFileName + ++_noNameFileIterator;
                }
                else
                {
                    (fileSystemItem as SysFolder).Name = (fileSystemItem as SysFolder).ShortName;
                }
            }
        }

        /// <summary>
        /// To get the Is-Shown state of file / folder
        /// </summary>
        /// <param name="fileSystemItem"></param>
        /// <returns></returns>
        private bool IsShown(object fileSystemItem)
        {
            // The argument is not examined; every file and folder is treated as shown.
            return true;
        }

        /// <summary>
        /// To process and invoke file-found event.
        /// </summary>
        /// <param name="file"></param>
        private void RaiseFileFoundEvent(SysFile file)
        {
            if (file != null)
            {
                if (_allFiles == null)
                {
                    _allFiles = new HashSet<long>();
                }
                // A file is stored and announced only when its parent is the root or a stored
                // folder. Otherwise it is parked in _allPendingFiles and no event fires.
                if (file.FileID.ParentFolderID.FolderNodeNumber == RootFolderNodeNumber || _allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    AddFile(file, ref _allFiles);
                    
                    if (_eFileFoundEvent != null)
                    {
                        _eFileFoundEvent(file);
                    }
                }
                else
                {
                    if (this._allPendingFiles == null)
                    {
                        this._allPendingFiles = new Dictionary<long, SysFile>();
                    }
                    if (!this._allPendingFiles.ContainsKey(file.FileID.FileNodeNumber))
                    {
                        this._allPendingFiles.Add(file.FileID.FileNodeNumber, file);
                    }

                    // A parked file whose node number is already in _allFiles is also recorded as
                    // a duplicate.
                    if (_allFiles.Contains(file.FileID.FileNodeNumber))
                    {
                        if (_allDuplicateFiles == null)
                        {
                            _allDuplicateFiles = new Dictionary<long, SysFile>();
                        }
                        _allDuplicateFiles.Add(file.FileID.FileNodeNumber, file);
                    }
                }
            }
        }

        /// <summary>
        /// To add any pending (by parent-folder node number) folder
        /// </summary>
        /// <param name="currentFolder"></param>
        /// <param name="clusterNumber"></param>
        /// <returns></returns>
        private bool AddFolderToPendingState(SysFolder currentFolder, uint clusterNumber)
        {
            bool isAdded = true;
            if (_allPendingFolders == null)
            {
                _allPendingFolders = new Dictionary<long, SysFolder>();
            }
            // Dictionary.Add throws ArgumentException if this node number is already queued, so
            // each folder may be queued here only once.
            _allPendingFolders.Add(currentFolder.FolderID.FolderNodeNumber, currentFolder);

            if (_allPendingFolderClusters == null)
            {
                _allPendingFolderClusters = new Dictionary<long, uint>();
            }
            // The first cluster is stored under the same key so ProcessPendingFolders can find
            // where this folder's entries start.
            _allPendingFolderClusters.Add(currentFolder.FolderID.FolderNodeNumber, clusterNumber);
            return isAdded;
        }

        /// <summary>
        /// To reset all data to avoid any duplicate issues.
        /// </summary>
        private void Reset()
        {
            // Collections are cleared rather than replaced. The boot sector, the cached FAT and
            // the visited-cluster set are kept.
            if (_allFiles != null && _allFiles.Count > 0)
            {
                _allFiles.Clear();
            }
            if (_allFolders != null && _allFolders.Count > 0)
            {
                _allFolders.Clear();
            }
            if(_allPendingFiles != null && _allPendingFiles.Count > 0)
            {
                _allPendingFiles.Clear();
            }
            if (_allPendingFolders != null && _allPendingFolders.Count > 0)
            {
                _allPendingFolders.Clear();
            }
            
            if (_allDuplicateFiles != null && _allDuplicateFiles.Count > 0)
            {
                _allDuplicateFiles.Clear();
            }
            if (_allDuplicateFolders != null && _allDuplicateFolders.Count > 0)
            {
                _allDuplicateFolders.Clear();
            }

            if (_allPendingFolderClusters != null && _allPendingFolderClusters.Count > 0)
            {
                _allPendingFolderClusters.Clear();
            }
            if (_allProcessedFolderNodeNumbers != null && _allProcessedFolderNodeNumbers.Count > 0)
            {
                _allProcessedFolderNodeNumbers.Clear();
            }

            _count = 1;
            _noNameFileIterator = 0;
            // Restarting at 1 means node numbers from a previous scan are reused by the next one.
            _nodeIterator = 1;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This API Is For Future Use. Not In Use Now.
        /// </summary>
        /// <param name="p_filePath"></param>
        /// <returns></returns>
        public bool DeSerialize(string p_filePath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This API Is For Future Use. Not In Use Now.
        /// </summary>
        /// <param name="p_objScanParams"></param>
        /// <returns></returns>
        public bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This API Is For Future Use. Not In Use Now.
        /// </summary>
        /// <returns></returns>
        public void GetAllFiles()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// To get the child files and folders of a folder node.
        /// </summary>
        /// <param name="p_objFolderID"></param>
        /// <returns></returns>
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            object[] folderCollection = null;
            // A pending stop request returns null at once; the flag is cleared at the end of every
            // call that gets past this check.
            if (_isStopScan)
                return folderCollection;
            if (_allFolders != null && _allFolders.Count > 0)
            {
                // The folder's node number must be a key in _allFolders, or the Dictionary indexer
                // throws KeyNotFoundException.
                Dictionary<long, object> children = _allFolders[p_objFolderID.FolderNodeNumber];
                // Each file child is handed to the VHD reader before the array is built; a stop
                // request ends this loop early.
                foreach (object child in children.Values)
                {
                    if (_isStopScan)
                        break;
                    if (child is SysFile)
                    {
                        _vhdReaderInstance.FileSystemReader_eFileFoundEvent(child as SysFile);
                    }
                }
                // The returned array holds the folder's own self-entry along with its files,
                // because AddFolder stores each folder inside its own dictionary.
                if (children != null && children.Values != null && children.Values.Count > 0)
                {
                    folderCollection = children.Values.ToArray();
                }
            }
            _isStopScan = false;
            return folderCollection;
        }

        /// <summary>
        /// To get the information of the current partition.
        /// </summary>
        /// <param name="p_btBootSector"></param>
        /// <param name="p_lngRelativeOffset"></param>
        /// <returns></returns>
        public PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset)
        {
            // Both arguments are ignored; the information filled in by GetPartitionInformation is
            // returned.
            return this._currentPartitionInfo;
        }

        /// <summary>
        /// This API Is For Future Use. Not In Use Now.
        /// </summary>
        /// <returns></returns>
        public List<SysFile> GetRootDirectoryFiles()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This actually the file-extraction method. We can use this API in future to extract any stream.
        /// </summary>
        /// <param name="p_objFileID"></param>
        /// <param name="p_btBuffer"></param>
        /// <param name="p_lngOffset"></param>
        /// <param name="p_intSize"></param>
        /// <returns></returns>
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This API Is For Future Use. Not In Use Now.
        /// </summary>
        /// <param name="p_objFileIDs"></param>
        /// <returns></returns>
        public SysFile[] ReadFileNodes(FileID[] p_objFileIDs)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// To get or set the reader id of the current partition.
        /// </summary>
        public string ReaderID
        {
            set
            {
                // Reads and writes go straight through to the current PartitionInfo, which must
                // not be null.
                _currentPartitionInfo.PartitionID.ReaderId = value;
            }
            get
            {
                return _currentPartitionInfo.PartitionID.ReaderId;
            }
        }

        /// <summary>
        /// This API Is For Future Use. Not In Use Now.
        /// </summary>
        /// <param name="p_objParam"></param>
        /// <returns></returns>
        public bool SaveFile(object p_objParam)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This API Is For Future Use. Not In Use Now.
        /// </summary>
        /// <param name="p_filePath"></param>
        /// <returns></returns>
        public bool Serialize(string p_filePath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// To stop the incomplete process (like Scanning etc.)
        /// </summary>
        public void StopScan()
        {
            // The scan loops and GetFolderObjects check this flag. NormalScan and GetFolderObjects
            // clear it again, so a stop affects only the work in progress.
            _isStopScan = true;
        }

        public long PartitionOffset
        {
            set
            {
                // A PartitionInfo is created on demand so the offset can be set before partition
                // information is read. The getter has no such fallback and needs a non-null
                // PartitionInfo.
                if (_currentPartitionInfo == null)
                    _currentPartitionInfo = new PartitionInfo();
                _currentPartitionInfo.Offset = value;

            }
            get
            {
                return _currentPartitionInfo.Offset;
            }
        }

        #endregion

        #region Public Event Methods

        /// <summary>
        /// Custom accessors add and remove handlers on the private delegate, which
        /// RaiseFileFoundEvent invokes after a file is stored.
        /// </summary>
        public event DelFileFound eFileFoundEvent
        {
            add
            {
                _eFileFoundEvent += value;
            }
            remove
            {
                _eFileFoundEvent -= value;
            }
        }
        
        public event DelFolderFound eFolderFoundEvent
        {
            add
            {
                _eFolderFoundEvent += value;
            }
            remove
            {
                _eFolderFoundEvent -= value;
            }
        }
        
        public event DelGetActualOffset eGetActualOffset
        {
            add
            {
                _eGetActualOffset += value;
            }
            remove
            {
                _eGetActualOffset -= value;
            }
        }

        public event DelGetBuffer eGetBufferEvent
        {
            add
            {
                _eGetBufferEvent += value;
            }
            remove
            {
                _eGetBufferEvent -= value;
            }
        }

        public event UpdatePercent eUpdatePercent
        {
            add
            {
                _eUpdatePercent += value;
            }
            remove
            {
                _eUpdatePercent -= value;
            }
        }

        #endregion

        ~FAT32Reader()
        {
            // Clears the collections when the instance is finalized; the cached boot sector and
            // FAT are left as they are.
            Reset();
        }
    }
}
