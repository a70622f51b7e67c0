/*
 * Reads a FAT16 partition that sits inside a VHD image and turns its directory tree into SysFolder
 * and SysFile objects for the IFileSystemReader consumer. GetPartitionInformation parses the boot
 * sector into _bootSector and the partition geometry, and it must succeed first, because every
 * offset calculation dereferences _bootSector.Value. NormalScan then creates a synthetic root
 * folder and an orphan folder, parses the fixed root directory region, and drains a queue of
 * subfolders. Each subfolder is read from its first cluster, and ReadAllEntries follows the FAT
 * chain from there. Folders and files are collected in _allFolders under node numbers handed out
 * by _nodeIterator, and each is announced through events. A file's clusters are turned into data
 * runs and, for dynamic images, mapped through the block allocation table.
 */
namespace PrinoVex.VHDStorage
{
    using TORTEZA.FileSystemItems;
    using TORTEZA.FileSystemReader;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using PrinoVex.VHDStorage.Core;
    using PrinoVex.VHDStorage.Core.FAT16Structure;
    using PrinoVex.VHDStorage.IO;

    /// <summary>
    /// Holds all scan state in instance fields, so one instance serves one partition and one scan
    /// at a time; NormalScan calls Reset, which rebuilds that state on every scan.
    /// </summary>
    public class FAT16Reader : IFileSystemReader
    {
        /// <summary>
        /// Prefix for items with neither a long nor a short name; ValidateName appends the
        /// incremented _noNameFileIterator, giving names such as NoName1 and NoName2.
        /// </summary>
        private const string NoNameFileName = "NoName";
        private const string AllCSVReportDirectoryPath = @"C:\Users\Administrator\Desktop\";
        private const string ReportFileExtension = ".csv";

        private const string AllFilesCSVReportFileName = "AllFiles";
        private const string AllFoldersCSVReportFileName = "AllFolders";

        private const string AllPendingFilesCSVReportFileName = "AllPendingFiles";
        private const string AllPendingFoldersCSVReportFileName = "AllPendingFolders";

        private const string AllDuplicateFilesCSVReportFileName = "AllDuplicateFiles";
        private const string AllDuplicateFoldersCSVReportFileName = "AllDuplicateFolders";

        /// <summary>
        /// Slot numbers 0 to 5 into the six-element _csvWriter array, one slot per report kind.
        /// </summary>
        private const int fileReportIndex = 0;
        private const int pendingFileReportIndex = 1;
        private const int duplicateFileReportIndex = 2;
        private const int folderReportIndex = 3;
        private const int pendingFolderReportIndex = 4;
        private const int duplicateFolderReportIndex = 5;

        /// <summary>
        /// Node number of the synthetic root folder: ReadRootDirectory passes 0 as the parent of
        /// top-level entries, and RaiseFolderFoundEvent and RaiseFileFoundEvent accept any item
        /// whose parent is 0 at once.
        /// </summary>
        private const long RootFolderNodeNumber = 0;
        /// <summary>
        /// Node number of the synthetic orphan folder that ReadPath falls back to when an item's
        /// parent is not in _allFolders.
        /// </summary>
        private const long OrphanFolderNodeNumber = -1;

        /// <summary>
        /// Both 32-bit markers are at least 0xFFF8, so IsClusterChainEnd treats them as end of
        /// chain; they serve as initial values for out parameters, so a failed FAT read looks like
        /// the end of a chain.
        /// </summary>
        private const UInt32 EndOfClusterChain1 = 0x0FFFFFFF;
        private const UInt32 EndOfClusterChain2 = 0xFFFFFFFF;

        /// <summary>
        /// FAT16 entries from this value up to 0xFFFF end a cluster chain.
        /// </summary>
        private const UInt32 EndOfClusterChain16 = 0xFFF8;
        private const bool IsSystemFileShown = true;

        private VHDReader _vhdReaderInstance;
        private PartitionInfo _currentPartitionInfo;
        /// <summary>
        /// Set of file node numbers consulted by AddFile before it stores a file.
        /// </summary>
        private HashSet<long> _allFiles;
        /// <summary>
        /// Outer key is a folder node number; the inner dictionary holds that folder under its own
        /// number, plus the files whose parent is that folder, each under its file node number.
        /// </summary>
        private Dictionary<long, Dictionary<long, object>> _allFolders;
        /// <summary>
        /// Pending files whose node number was already in _allFiles when they were queued.
        /// </summary>
        private Dictionary<long, SysFile> _allDuplicateFiles;
        private Dictionary<long, SysFolder> _allDuplicateFolders;
        /// <summary>
        /// Serves two roles: folders whose parent was unknown when they were found, and folders
        /// whose directory contents still have to be read. ProcessPendingFolders drains it.
        /// </summary>
        private Dictionary<long, SysFolder> _allPendingFolders;
        /// <summary>
        /// First cluster of each queued folder, keyed by the same node number as
        /// _allPendingFolders.
        /// </summary>
        private Dictionary<long, UInt32> _allPendingFolderClusters;
        /// <summary>
        /// Folder node numbers whose first cluster ProcessPendingFolders has already read, so a
        /// folder is never read twice.
        /// </summary>
        private List<long> _allProcessedFolderNodeNumbers;
        private Dictionary<long, SysFile> _allPendingFiles;
        /// <summary>
        /// Clusters already read for the directory currently being parsed; ReadAllEntries checks it
        /// so that a FAT chain looping back on itself stops the walk.
        /// </summary>
        private HashSet<uint> _directoryChainClusters;
        private CSVWriter[] _csvWriter = new CSVWriter[6];
        private long _currentReadBytes;
        /// <summary>
        /// Written by StopScan, possibly from another thread, and polled by the scan loops;
        /// volatile keeps those loops from using a cached value.
        /// </summary>
        private volatile bool _isStopScan;
        private int _count = 1;

        private int _noNameFileIterator;

        /// <summary>
        /// Next node number to hand out; it starts at 1 because 0 belongs to the root and -1 to the
        /// orphan folder.
        /// </summary>
        private long _nodeIterator = 1;

        /// <summary>
        /// Null until ReadBootSector succeeds; reading .Value before then throws
        /// InvalidOperationException.
        /// </summary>
        private BootSectorOrVBR? _bootSector = null;

        /// <summary>
        /// First FAT copy, read lazily by GetFileAllocationTable and kept across scans, since Reset
        /// does not clear it.
        /// </summary>
        private byte[] _fileAllocationTable;

        /// <summary>
        /// Long-name text gathered from LFN entries, carried into the next cluster when a name's
        /// entries span a cluster boundary.
        /// </summary>
        private string PartialName;

        /// <summary>
        /// Only stores the image reader and partition; no disk access happens until
        /// GetPartitionInformation.
        /// </summary>
        public FAT16Reader(VHDReader vhdReader, PartitionInfo currentPartitionInfo)
        {
            _vhdReaderInstance = vhdReader;
            _currentPartitionInfo = currentPartitionInfo;
            _nodeIterator = 1;
        }

        /// <summary>
        /// Uses the caller's boot sector bytes if they hold at least one full sector, otherwise
        /// reads one sector at the partition offset. Parsing happens only when the boot signature
        /// check passes, so a false return means either the read failed or the signature was
        /// absent.
        /// </summary>
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool result = false;
            byte[] buffer = null;
            if (currentPartitionInfo.BootSector != null && currentPartitionInfo.BootSector.Length >= VHDReader.SectorSize)
            {
                result = true;
                buffer = currentPartitionInfo.BootSector;
            }
            else
            {
                result = _vhdReaderInstance.GetDataBufferFromDiskOffset(currentPartitionInfo.Offset, out buffer, VHDReader.SectorSize);
            }

            if (result && _vhdReaderInstance.IsBootSignatureFound(ref buffer))
            {
                result = ReadPartitionInfo(ref buffer, ref currentPartitionInfo);
            }
            return result;
        }

        /// <summary>
        /// Looks in the parent folder's inner dictionary for the file node number; returns null
        /// when the number is missing there or the stored object is not a SysFile.
        /// </summary>
        public SysFile GetFile(FileID fileID)
        {
            if (this._allFolders[fileID.ParentFolderID.FolderNodeNumber] != null
                && _allFolders[fileID.ParentFolderID.FolderNodeNumber].ContainsKey(fileID.FileNodeNumber))
                return (_allFolders[fileID.ParentFolderID.FolderNodeNumber][fileID.FileNodeNumber] as SysFile);
            return null;
        }

        /// <summary>
        /// Loads the first FAT copy once and returns the cached array on later calls. The table
        /// starts right after the reserved sectors: with 4 reserved sectors of 512 bytes, it begins
        /// 2048 bytes past the partition offset. Its length is SectorsPerFAT times the sector size.
        /// </summary>
        private byte[] GetFileAllocationTable()
        {
            bool read = true;
            byte[] buffer = null;
            if (_fileAllocationTable != null)
            {
                buffer = _fileAllocationTable;
            }
            else
            {
                // BytesPerSectors was copied from the boot sector by ReadPartitionInfo, so it
                // matches BytesPerLogicalSector used for the length below.
                long beginningOfFat = _currentPartitionInfo.Offset + _bootSector.Value.CountOfReservedLogicalSectors * _currentPartitionInfo.BytesPerSectors;

                read = _vhdReaderInstance.GetDataBufferFromDiskOffset(beginningOfFat, out _fileAllocationTable, _bootSector.Value.SectorsPerFAT * _bootSector.Value.BytesPerLogicalSector);
                if (read)
                {
                    buffer = _fileAllocationTable;
                }
            }
            return buffer;
        }

        private bool CreateCSVReports()
        {
            bool result = false;
            return result;
        }

        /// <summary>
        /// Parses the boot sector into _bootSector, copies its geometry into the partition info,
        /// then reads the first 32-byte root directory entry to find a volume label.
        /// </summary>
        private bool ReadPartitionInfo(ref byte[] dataBuffer, ref PartitionInfo currentPartitionInfo)
        {
            bool result = false;
            result = ReadBootSector(ref dataBuffer, out _bootSector);

            if (result)
            {
                currentPartitionInfo.BytesPerSectors = _bootSector.Value.BytesPerLogicalSector;
                currentPartitionInfo.SectorsPerCluster = _bootSector.Value.LogicalSectorsPerCluster;
                // Cluster size in bytes, for example 512 bytes per sector times 4 sectors per
                // cluster gives 2048.
                currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors * currentPartitionInfo.SectorsPerCluster;

                uint countOfReservedLogicalSectors = _bootSector.Value.CountOfReservedLogicalSectors;
                uint sectorsPerFAT = _bootSector.Value.SectorsPerFAT;
                uint fatCopies = _bootSector.Value.NumberOfCopiesOfFileAllocationTables;

                long rootDirectoryVHDOffset = -1;
                // The root region offset is computed from _bootSector just parsed and from the
                // partition offset held in _currentPartitionInfo.
                GetRootDirectoryDiskOffset(out rootDirectoryVHDOffset);
                result = _vhdReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryVHDOffset, out dataBuffer, 32);

                currentPartitionInfo.PartitionLabel = string.Empty;
                byte attribute = dataBuffer[0xB];
                // Keeps only the low four attribute bits. An LFN entry masks to 0x0F and so is not
                // mistaken for a label; an entry that masks to exactly 0x08 is a volume label
                // whose 11 name bytes are the label.
                attribute = (byte)(attribute & 0x0F);
                if (attribute == 0x8)
                {
                    currentPartitionInfo.PartitionLabel = Encoding.ASCII.GetString(dataBuffer, 0, 11);
                }
            }
            _currentPartitionInfo = currentPartitionInfo;
            return result;
        }

        /// <summary>
        /// Reads the BIOS parameter block field by field, advancing index by each field's size.
        /// This puts the fields at the standard FAT16 offsets: bytes per sector at 11, sectors per
        /// cluster at 13, reserved sectors at 14, FAT copies at 16, root entries at 17, 16-bit
        /// total at 19, sectors per FAT at 22, 32-bit total at 32, serial at 39, label at 43 and
        /// type at 54.
        /// </summary>
        private bool ReadBootSector(ref byte[] buffer, out BootSectorOrVBR? bootSector)
        {
            bool result = false;
            bootSector = null;
            if (_vhdReaderInstance.IsBootSignatureFound(ref buffer))
            {
                int index = 0;

                BootSectorOrVBR tempBootSector = new BootSectorOrVBR();
                // Reads four bytes but advances by three, because the jump field is three bytes
                // long and the OEM name begins at offset 3.
                tempBootSector.JumpInstruction = BitConverter.ToUInt32(buffer, index);
                index += 3;
                tempBootSector.OEMName = BitConverter.ToUInt64(buffer, index);
                index += sizeof(ulong);
                tempBootSector.BytesPerLogicalSector = BitConverter.ToUInt16(buffer, index);
                index += sizeof(ushort);
                tempBootSector.LogicalSectorsPerCluster = buffer[index];
                index += sizeof(byte);
                tempBootSector.CountOfReservedLogicalSectors = BitConverter.ToUInt16(buffer, index);
                index += sizeof(ushort);
                tempBootSector.NumberOfCopiesOfFileAllocationTables = buffer[index];
                index += sizeof(byte);
                tempBootSector.MaximumRootEntries = BitConverter.ToUInt16(buffer, index);
                index += sizeof(ushort);
                tempBootSector.TotalSector16 = BitConverter.ToUInt16(buffer, index);
                index += sizeof(ushort);
                tempBootSector.MediaDescriptor = buffer[index];
                index += sizeof(byte);
                tempBootSector.SectorsPerFAT = BitConverter.ToUInt16(buffer, index);
                index += sizeof(ushort);
                tempBootSector.SectorsPerTrack = BitConverter.ToUInt16(buffer, index);
                index += sizeof(ushort);
                tempBootSector.NumberOfHeads = BitConverter.ToUInt16(buffer, index);
                index += sizeof(ushort);
                tempBootSector.NumberOfHiddenSectorsInPartition = BitConverter.ToUInt32(buffer, index);
                index += sizeof(uint);
                tempBootSector.NumberOfSectorsInPartition = BitConverter.ToUInt32(buffer, index);
                index += sizeof(uint);
                tempBootSector.DriveNumber = buffer[index];
                index += sizeof(byte);
                tempBootSector.Reserved1 = buffer[index];
                index += sizeof(byte);
                tempBootSector.BootSignature = buffer[index];
                index += sizeof(byte);
                tempBootSector.VolumeSerialNumber = BitConverter.ToUInt32(buffer, index);
                index += sizeof(uint);
                // The label is copied as raw bytes rather than decoded, unlike the label
                // ReadPartitionInfo takes from the root directory.
                tempBootSector.VolumeLabel = new byte[11];
                Array.Copy(buffer, index, tempBootSector.VolumeLabel, 0, 11);
                index += 11;
                tempBootSector.FileSystemType = BitConverter.ToUInt64(buffer, index);
                index += sizeof(ulong);

                bootSector = tempBootSector;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// The root directory region follows the reserved sectors and all FAT copies. For example,
        /// with 4 reserved sectors, 2 FATs of 200 sectors and 512-byte sectors, it starts (4 + 400)
        /// × 512 = 206848 bytes past the partition offset. The method always returns true.
        /// </summary>
        private bool GetRootDirectoryDiskOffset(out long rootDirectoryVHDOffset)
        {
            bool result = true;
            rootDirectoryVHDOffset = -1;
            rootDirectoryVHDOffset = _currentPartitionInfo.Offset
                + (_bootSector.Value.CountOfReservedLogicalSectors
                + _bootSector.Value.NumberOfCopiesOfFileAllocationTables * _bootSector.Value.SectorsPerFAT)
                * _bootSector.Value.BytesPerLogicalSector;
            return result;
        }

        /// <summary>
        /// Creates the synthetic root folder with node number 0 and parent 0. RaiseFolderFoundEvent
        /// accepts it immediately, and AddFolder's call to ReadPath then replaces this FolderPath
        /// with one built from Common.RootFolderPath.
        /// </summary>
        private bool CreateRootFolder()
        {
            bool result = true;
            SysFolder currentFolder = new SysFolder()
            {
                Name = Common.RootFolderName,
                FolderPath = string.Format("{0}{1}{2}{3}{4}{5}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, @"\", Common.RootFolderName),
                FolderType = SysFolderType.Normal
            };

            // FolderNodeNumber is set explicitly to 0 so the dictionaries key the root under
            // RootFolderNodeNumber.
            currentFolder.FolderID = new FolderID(_currentPartitionInfo.PartitionID.ReaderId, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), RootFolderNodeNumber.ToString())
            {
                FolderNodeNumber = RootFolderNodeNumber
            };
            currentFolder.ParentFolderID = RootFolderNodeNumber;

            RaiseFolderFoundEvent(currentFolder);
            return result;
        }

        /// <summary>
        /// Creates the folder at node -1 that receives items whose parent is unknown. It has to
        /// exist before any item whose parent is not the root reaches ReadPath, because ReadPath
        /// reads _allFolders[-1][-1] without checking, so NormalScan creates it right after the
        /// root.
        /// </summary>
        private bool CreateOrphanFolder()
        {
            bool result = true;
            SysFolder currentFolder = new SysFolder()
            {
                Name = Common.OrphanFolderName,
                FolderPath = string.Format("{0}{1}{2}{3}{4}{5}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, @"\", Common.OrphanFolderName),
                FolderType = SysFolderType.Normal
            };
            currentFolder.FolderID = new FolderID(_currentPartitionInfo.PartitionID.ReaderId, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), OrphanFolderNodeNumber.ToString())
            {
                FolderNodeNumber = OrphanFolderNodeNumber
            };
            // Parent 0 lets RaiseFolderFoundEvent accept the orphan folder at once, and it makes
            // the orphan folder appear under the root in paths.
            currentFolder.ParentFolderID = RootFolderNodeNumber;

            RaiseFolderFoundEvent(currentFolder);
            return result;
        }

        /// <summary>
        /// A folder is accepted when it is the root, its parent is the root, or its parent is
        /// already in _allFolders. It is then added, possibly renumbered by AddFolder, and only
        /// after that announced through eFolderFoundEvent, so subscribers see the final node
        /// number. Any other folder is held in _allPendingFolders, and if its node number is
        /// already taken it is also recorded in _allDuplicateFolders.
        /// </summary>
        private void RaiseFolderFoundEvent(SysFolder folder)
        {
            if (folder != null)
            {
                // Created here as well because the root folder is the first item raised after
                // Reset.
                if (_allFolders == null)
                {
                    _allFolders = new Dictionary<long, Dictionary<long, object>>();
                }
                if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumber
                    || folder.ParentFolderID == RootFolderNodeNumber || _allFolders.ContainsKey(folder.ParentFolderID))
                {
                    AddFolder(folder, ref _allFolders);
                    if (eFolderFoundEvent != null)
                    {
                        eFolderFoundEvent(folder);
                    }
                }
                else
                {
                    if (this._allPendingFolders == null)
                    {
                        this._allPendingFolders = new Dictionary<long, SysFolder>();
                    }
                    if (!_allPendingFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        _allPendingFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                    }

                    // Dictionary.Add throws if the same node number is recorded as a duplicate
                    // twice.
                    if (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        if (this._allDuplicateFolders == null)
                        {
                            this._allDuplicateFolders = new Dictionary<long, SysFolder>();
                        }
                        this._allDuplicateFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the display path: a backslash, the image file name, a backslash, the partition
        /// label, then the folder chain. For a file, FolderPath ends with the file's own name and
        /// is also appended to FilePath. The return value is true only when an ancestor walk was
        /// needed; AddFolder and AddFile ignore it.
        /// </summary>
        private bool ReadPath(object fileSystemItem)
        {
            bool result = false;
            if (fileSystemItem is SysFolder)
            {
                SysFolder currentFolder = fileSystemItem as SysFolder;
                // Children of the root take a one-step path; the root itself uses
                // Common.RootFolderPath directly.
                if (currentFolder.ParentFolderID == RootFolderNodeNumber)
                {
                    if (currentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                    {
                        currentFolder.FolderPath = string.Format("{0}{1}{2}{3}{4}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, Common.RootFolderPath);
                    }
                    else
                    {
                        currentFolder.FolderPath = string.Format("{0}{1}{2}{3}{4}{5}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, @"\Root-Folder\", currentFolder.Name);
                    }
                }
                else
                {
                    result = true;
                    string path = string.Empty;
                    // Falls back to the orphan folder when the parent is unknown; the orphan
                    // folder's parent is the root, so such folders end up under the orphan
                    // folder's name.
                    SysFolder parentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(currentFolder.ParentFolderID))
                        parentFolder = _allFolders[currentFolder.ParentFolderID][currentFolder.ParentFolderID] as SysFolder;
                    // Climbs parent links and prepends each ancestor's name until the root is
                    // reached. For example, folder B under A (node 5, parent 0): path becomes \A,
                    // then the root is found, giving \image\LABEL + RootFolderPath + \A\B. If an
                    // ancestor's parent is missing, that ancestor's stored FolderPath is used as
                    // the prefix instead.
                    while (result)
                    {
                        if (parentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                        {
                            currentFolder.FolderPath = string.Format("{0}{1}{2}{3}{4}{5}{6}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, Common.RootFolderPath, path, @"\" + currentFolder.Name);
                            break;
                        }
                        else
                        {
                            path = @"\" + parentFolder.Name + path;
                            if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                                parentFolder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                            else
                            {
                                currentFolder.FolderPath = string.Format("{0}{1}{2}{3}{4}{5}{6}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, @"\", parentFolder.FolderPath, @"\" + currentFolder.Name);
                                break;
                            }
                        }
                    }
                    result = true;
                }
            }
            else if (fileSystemItem is SysFile)
            {
                SysFile currentFile = fileSystemItem as SysFile;
                // A file starts with the orphan folder as its parent and switches to the real
                // parent when that folder is in _allFolders.
                SysFolder parentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                if (_allFolders.ContainsKey(currentFile.FileID.ParentFolderID.FolderNodeNumber))
                {
                    parentFolder = _allFolders[currentFile.FileID.ParentFolderID.FolderNodeNumber][currentFile.FileID.ParentFolderID.FolderNodeNumber] as SysFolder;
                }
                // When the parent folder sits directly under the root, no walk is needed: the path
                // is the root marker, the parent's name (omitted when the parent is the root) and
                // the file name.
                if (parentFolder.ParentFolderID == RootFolderNodeNumber)
                {
                    if (parentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                    {
                        currentFile.FolderPath = string.Format("{0}{1}{2}{3}{4}{5}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, @"\Root-Folder\", currentFile.Name);
                    }
                    else
                    {
                        currentFile.FolderPath = string.Format("{0}{1}{2}{3}{4}{5}{6}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, @"\Root-Folder\", parentFolder.Name, @"\" + currentFile.Name);
                    }
                }
                else
                {
                    result = true;
                    string path = string.Empty;
                    SysFolder grandParentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                        grandParentFolder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                    // Same climb as for folders, one level higher: the walk starts at the
                    // grandparent, and the parent's name is added explicitly when the root is
                    // reached.
                    while (result)
                    {
                        if (grandParentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                        {
                            currentFile.FolderPath = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, Common.RootFolderPath, path, @"\" + parentFolder.Name, @"\" + currentFile.Name);
                            break;
                        }
                        else
                        {
                            path = @"\" + grandParentFolder.Name + path;
                            if (_allFolders.ContainsKey(grandParentFolder.ParentFolderID))
                                grandParentFolder = _allFolders[grandParentFolder.ParentFolderID][grandParentFolder.ParentFolderID] as SysFolder;
                            else
                            {
                                currentFile.FolderPath = string.Format("{0}{1}{2}{3}{4}{5}{6}", @"\", Path.GetFileName(_vhdReaderInstance.FilePath), @"\", _currentPartitionInfo.PartitionLabel, @"\", grandParentFolder.FolderPath, @"\" + currentFile.Name);
                                break;
                            }
                        }
                    }
                    result = true;
                }
                if (currentFile.FilePath == null)
                {
                    currentFile.FilePath = new List<string>();
                }
                // Each call appends one more entry to FilePath, so the list grows by one for every
                // time the file passes through ReadPath.
                currentFile.FilePath.Add(currentFile.FolderPath);
            }
            return result;
        }

        /// <summary>
        /// Callers pass _allFolders by reference, so the parameter and the field refer to the same
        /// dictionary. The folder is stored under its own node number in its own inner dictionary,
        /// which is why GetFolderObjects returns the folder itself along with its files.
        /// </summary>
        private bool AddFolder(SysFolder folder, ref Dictionary<long, Dictionary<long, object>> allFolders)
        {
            bool result = false;
            if (folder != null)
            {
                if (allFolders == null)
                {
                    allFolders = new Dictionary<long, Dictionary<long, object>>();
                }
                if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                {
                    folder.Name = Common.RootFolderName;
                }
                // The path is built before any renumbering; it depends only on names and parent
                // links, not on the folder's own number.
                this.ReadPath(folder);
                // On a collision the folder takes fresh numbers from _nodeIterator until it finds
                // a free one. For example, node 7 already present with _nodeIterator at 12 becomes
                // node 12, and the iterator moves to 13.
                while (allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    folder.FolderID.FolderNodeNumber = _nodeIterator++;
                }
                if (!_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    _allFolders.Add(folder.FolderID.FolderNodeNumber, null);
                }
                if (allFolders[folder.FolderID.FolderNodeNumber] == null)
                {
                    allFolders[folder.FolderID.FolderNodeNumber] = new Dictionary<long, object>();
                }
                allFolders[folder.FolderID.FolderNodeNumber].Add(folder.FolderID.FolderNodeNumber, folder);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Stores the file in its parent's inner dictionary under its file node number, creating
        /// the parent's slot if it is missing, after ReadPath has set its path.
        /// </summary>
        private bool AddFile(SysFile file, ref HashSet<long> allFiles)
        {
            bool result = false;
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
                this.ReadPath(file);
                // The while loop gives the file fresh numbers from _nodeIterator for as long as
                // allFiles holds its current one.
                while (allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _nodeIterator++;
                }
                if (!_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    _allFolders.Add(file.FileID.ParentFolderID.FolderNodeNumber, null);
                }
                if (_allFolders[file.FileID.ParentFolderID.FolderNodeNumber] == null)
                {
                    _allFolders[file.FileID.ParentFolderID.FolderNodeNumber] = new Dictionary<long, object>();
                }
                // Dictionary.Add throws if the parent's bucket already holds this node number.
                _allFolders[file.FileID.ParentFolderID.FolderNodeNumber].Add(file.FileID.FileNodeNumber, file);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads the whole fixed-size root directory region in one buffer and parses it with parent
        /// node 0. Top-level folders found there are queued for ProcessPendingFolders.
        /// </summary>
        private bool ReadRootDirectory()
        {
            bool result = false;
            long rootDirectoryVHDOffset;
            result = GetRootDirectoryDiskOffset(out rootDirectoryVHDOffset);
            if (result)
            {
                byte[] buffer = null;
                // The region holds MaximumRootEntries entries of 32 bytes each, for example 512 ×
                // 32 = 16384 bytes.
                result = _vhdReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryVHDOffset, out buffer, _bootSector.Value.MaximumRootEntries * 32);
                if (result)
                {
                    // The fixed root region has no cluster chain: cluster 0 stands for it
                    result = ReadAllEntries(ref buffer, RootFolderNodeNumber, 0, false, false, false);
                }
            }
            return result;
        }

        /// <summary>
        /// Repeatedly takes the last key of the pending dictionary, removes it with its cluster,
        /// and reads that folder's first cluster with ReadAllEntries. NormalScan passes the live
        /// fields, so subfolders queued during a read are drained in the same loop. The loop ends
        /// when nothing is pending or a stop is requested, and the result is the status of the last
        /// step.
        /// </summary>
        private bool ProcessPendingFolders(Dictionary<long, SysFolder> pendingFolders, Dictionary<long, uint> pendingFoldersCluster)
        {
            bool result = true;
            SysFolder folder = null;
            long pendingFolderNodeNumber = -1;
            uint clusterNumber = 0;

            // The progress total is fixed from the queue size at entry. For example, 3 pending
            // folders give a total of 4, and successive iterations report 50, 75, then 100 shown
            // as 90. Later iterations compute more than 100 and send nothing, because folders
            // added during the scan are not counted.
            int i = 1;
            int totalFolders = 1;
            if (pendingFolders != null && pendingFolders.Count > 0)
            {
                totalFolders = pendingFolders.Count + 1;
            }

            int percent = 0;

            while (pendingFolders != null && pendingFolders.Count > 0)
            {
                if (_isStopScan)
                {
                    break;
                }
                i++;
                percent = (int)((double)i * 100 / totalFolders);

                if (eUpdatePercent != null && percent >= 0 && percent <= 100)
                {
                    if (percent == 100)
                    {
                        percent = 90;
                    }
                    eUpdatePercent(percent);
                }
                // Removing the key before reading means a folder found again inside its own
                // subtree can be queued anew; _allProcessedFolderNodeNumbers stops it being read
                // twice.
                pendingFolderNodeNumber = pendingFolders.Keys.ElementAt(pendingFolders.Keys.Count - 1);
                if (pendingFolders.ContainsKey(pendingFolderNodeNumber))
                {
                    folder = pendingFolders[pendingFolderNodeNumber];
                    result = pendingFolders.Remove(folder.FolderID.FolderNodeNumber);
                }
                if (pendingFoldersCluster != null && pendingFoldersCluster.Count > 0 && pendingFoldersCluster.ContainsKey(pendingFolderNodeNumber))
                {
                    clusterNumber = pendingFoldersCluster[pendingFolderNodeNumber];
                    result = pendingFoldersCluster.Remove(pendingFolderNodeNumber);
                }
                // Cluster 0 or an end marker has no data to read; cluster 0 is what a directory
                // entry holds when it points back at the root region.
                if (!IsClusterChainEnd(clusterNumber))
                {
                    if (_allProcessedFolderNodeNumbers == null)
                    {
                        _allProcessedFolderNodeNumbers = new List<long>();
                    }
                    if (!_allProcessedFolderNodeNumbers.Contains(pendingFolderNodeNumber))
                    {
                        _allProcessedFolderNodeNumbers.Add(pendingFolderNodeNumber);
                        long diskOffset = -1;
                        result = GetDiskOffsetFrom(clusterNumber, out diskOffset);
                        if (result)
                        {
                            byte[] buffer = null;
                            result = _vhdReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                            if (result)
                            {
                                // The folder's deleted flag is passed down, so entries inside a
                                // deleted folder are also marked deleted.
                                result = ReadAllEntries(ref buffer, pendingFolderNodeNumber, clusterNumber, folder.Deleted, false, false);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Converts a data cluster number into a byte offset in the image. The data area starts
        /// after the reserved sectors, the FAT copies and the root region. For example, with 4
        /// reserved sectors, 2 FATs of 200 sectors, 4 sectors per cluster, 512-byte sectors and 512
        /// root entries, cluster 5 is at (4 + 400 + 3 × 4) × 512 + 16384 = 229376 bytes past the
        /// partition offset. Cluster numbers below 2 wrap in the uint subtraction. The method
        /// always returns true.
        /// </summary>
        private bool GetDiskOffsetFrom(uint startClusterNumber, out long diskOffset)
        {
            bool result = true;
            diskOffset = -1;
            // The data area follows the fixed root directory region, and cluster 2 is its first cluster.
            diskOffset = _currentPartitionInfo.Offset
                + ((long)_bootSector.Value.CountOfReservedLogicalSectors
                + _bootSector.Value.NumberOfCopiesOfFileAllocationTables * _bootSector.Value.SectorsPerFAT
                + (startClusterNumber - 2) * _bootSector.Value.LogicalSectorsPerCluster)
                * _bootSector.Value.BytesPerLogicalSector
                + _bootSector.Value.MaximumRootEntries * 32;
            return result;
        }

        /// <summary>
        /// Walks the file's clusters from its start cluster, adding one data run per cluster until
        /// the summed cluster sizes reach ActualSize. Each run is then split into image pieces by
        /// ReadVHDDataRun. A zero-length file produces no runs, and dataRuns stays null.
        /// </summary>
        private bool ConvertFAT16FileClustersChainToVHDDataRuns(SysFile currentFile, out List<DataRunAttribute> dataRuns)
        {
            bool result = true;
            dataRuns = null;

            long size = 0;
            // ReaderStream carries the start cluster stored by ReadFileFromFATEntry.
            uint startClusterNumber = (uint)currentFile.ReaderStream;

            // Leaves dataRuns null and returns true when the geometry is empty, which also keeps
            // the division below from dividing by zero.
            if (_currentPartitionInfo.BytesPerCluster <= 0 || _bootSector.Value.LogicalSectorsPerCluster == 0)
            {
                return result;
            }
            // A 16-bit total of zero means the volume stores its sector count in the 32-bit field.
            long totalSectors = _bootSector.Value.TotalSector16 != 0 ? _bootSector.Value.TotalSector16 : _bootSector.Value.NumberOfSectorsInPartition;
            // Upper bound for valid cluster numbers, for example 100000 sectors / 4 sectors per
            // cluster + 1 = 25001; larger chain values end the walk.
            long maxClusterNumber = totalSectors / _bootSector.Value.LogicalSectorsPerCluster + 1;
            HashSet<uint> visitedClusters = new HashSet<uint>();

            while (size < currentFile.ActualSize)
            {
                // Stops at an end marker or cluster 0, at a number past the bound, or at a cluster
                // already visited, so a looping chain cannot repeat.
                if (IsClusterChainEnd(startClusterNumber) || startClusterNumber > maxClusterNumber || !visitedClusters.Add(startClusterNumber))
                {
                    break;
                }
                long diskOffset = -1;
                GetDiskOffsetFrom(startClusterNumber, out diskOffset);

                size += _currentPartitionInfo.BytesPerCluster;

                DataRunAttribute dataRun = new DataRunAttribute()
                {
                    VCNOffset = diskOffset,
                    ClusterLength = _currentPartitionInfo.BytesPerCluster
                };
                // Trims the last run to the bytes the file really uses. For example, a 5000-byte
                // file with 2048-byte clusters gets runs of 2048, 2048 and 904, since 6144 - 5000
                // = 1144 and 2048 - 1144 = 904.
                if (size > currentFile.ActualSize)
                {
                    long extraBytes = size - currentFile.ActualSize;
                    if (extraBytes > 0)
                    {
                        dataRun.ClusterLength -= extraBytes;
                    }
                }

                if (dataRuns == null)
                    dataRuns = new List<DataRunAttribute>();
                this.ReadVHDDataRun(ref dataRun);
                dataRuns.Add(dataRun);

                // Live files follow the FAT; a failed FAT read sets result to false and ends the
                // loop.
                if (!currentFile.Deleted)
                {
                    result = ReadNextClusterFromFAT(startClusterNumber, out startClusterNumber);
                }
                else
                {
                    // The FAT entries of deleted files are normally freed, so the walk assumes the
                    // data continues in the next cluster number.
                    startClusterNumber++;
                }
                if (!result)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps one run, whose offset is a position on the virtual disk, to positions inside the
        /// image file and stores them in VHDDataRuns. Returns false, with no pieces, for image
        /// types other than dynamic and fixed, or when the block index falls outside the allocation
        /// table.
        /// </summary>
        private bool ReadVHDDataRun(ref DataRunAttribute currentDataRunAttribute)
        {
            bool callStatus = false;

            if (_vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Dynamic)
            {
                // when the VHD file is dynamic type.
                int currentChunkIndex = this._vhdReaderInstance.GetBATIndex(currentDataRunAttribute.VCNOffset);
                // Offset of the run's start within its block, used only for the first piece; later
                // pieces start at block offset 0.
                int currentBlockOffset = (int)(currentDataRunAttribute.VCNOffset % this._vhdReaderInstance.BlockSize);

                if (currentChunkIndex < this._vhdReaderInstance.BlockAllocationTable.Length && currentChunkIndex >= 0)
                {
                    callStatus = true;

                    // An allocation-table entry counts sectors, so multiplying by the sector size
                    // gives a byte position, to which Footer.DataOffset and the in-block offset
                    // are added.
                    ulong blockOffset = (ulong)this._vhdReaderInstance.BlockAllocationTable[currentChunkIndex] * VHDReader.SectorSize;

                    long currentVCNOffset = (long)blockOffset + this._vhdReaderInstance.Footer.Value.DataOffset;

                    currentVCNOffset += currentBlockOffset;

                    // An unallocated block gets -1 as its offset, marking a piece with no stored
                    // data.
                    if (this._vhdReaderInstance.BlockAllocationTable[currentChunkIndex] == VHDReader.UnallocatedBlock)
                        currentVCNOffset = -1;

                    long read = 0;

                    // Each pass emits a piece covering the rest of the current block and then
                    // moves to the next table entry, until the bytes covered reach the run length.
                    do
                    {
                        int sizeRead = (int)this._vhdReaderInstance.BlockSize - currentBlockOffset;

                        read += sizeRead;

                        if (currentDataRunAttribute.VHDDataRuns == null)
                        {
                            currentDataRunAttribute.VHDDataRuns = new List<DataRunAttribute>();
                        }

                        DataRunAttribute childDataRunAttribute = new DataRunAttribute()
                        {
                            VCNOffset = currentVCNOffset,
                            ClusterLength = sizeRead
                        };

                        currentDataRunAttribute.VHDDataRuns.Add(childDataRunAttribute);

                        currentChunkIndex++;

                        if (currentChunkIndex >= this._vhdReaderInstance.BlockAllocationTable.Length || currentChunkIndex < 0)
                        {
                            break;
                        }

                        blockOffset = (ulong)this._vhdReaderInstance.BlockAllocationTable[currentChunkIndex] * VHDReader.SectorSize;

                        currentVCNOffset = (long)blockOffset + this._vhdReaderInstance.Footer.Value.DataOffset;

                        if (this._vhdReaderInstance.BlockAllocationTable[currentChunkIndex] == VHDReader.UnallocatedBlock)
                            currentVCNOffset = -1;

                        currentBlockOffset = 0;
                    } while (read < currentDataRunAttribute.ClusterLength);
                    // Trims the last piece to the run's end. For example, with 2097152-byte
                    // blocks, a 2048-byte run starting 2096128 bytes into a block yields a
                    // 1024-byte piece, then a full-block piece trimmed by 2096128 to 1024 bytes.
                    if (read > currentDataRunAttribute.ClusterLength)
                    {
                        long extraBytes = read - currentDataRunAttribute.ClusterLength;
                        if (extraBytes > 0 && currentDataRunAttribute.VHDDataRuns != null && currentDataRunAttribute.VHDDataRuns.Count > 0)
                        {
                            var childDataRunAttribute = currentDataRunAttribute.VHDDataRuns[currentDataRunAttribute.VHDDataRuns.Count - 1];
                            childDataRunAttribute.ClusterLength -= extraBytes;
                        }
                    }
                }
            }
            else if (_vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Fixed)
            {
                // In a fixed image the virtual-disk offset is already the file offset, so the run
                // is recorded as its own single piece.
                if (currentDataRunAttribute.VHDDataRuns == null)
                {
                    currentDataRunAttribute.VHDDataRuns = new List<DataRunAttribute>();
                }
                currentDataRunAttribute.VHDDataRuns.Add(currentDataRunAttribute);
                callStatus = true;
            }
            return callStatus;
        }

        private bool ConvertDataRunsToVHDDataRuns(List<DataRunAttribute> diskDataRuns, out List<DataRunAttribute> vhdDataRuns)
        {
            bool result = false;
            vhdDataRuns = null;
            if (diskDataRuns != null && diskDataRuns.Count > 0)
            {
                while (diskDataRuns.Count > 0)
                {
                    var newDataRun = new DataRunAttribute();
                    var dataRun = diskDataRuns[0];
                    int startingIndex = _vhdReaderInstance.GetBATIndex(dataRun.VCNOffset);
                    long length = 0;
                    int intialLength = (int)(dataRun.VCNOffset % _vhdReaderInstance.BlockSize);
                    if (vhdDataRuns == null)
                    {
                        vhdDataRuns = new List<DataRunAttribute>();
                    }
                    if ((intialLength + dataRun.ClusterLength) <= _vhdReaderInstance.BlockSize)
                    {
                        newDataRun.VCNOffset = (length + intialLength);
                        newDataRun.ClusterLength = dataRun.ClusterLength;
                        vhdDataRuns.Add(newDataRun);
                    }
                    else
                    {
                        newDataRun.VCNOffset = (length + intialLength);
                        newDataRun.ClusterLength = _vhdReaderInstance.BlockSize - intialLength;
                        vhdDataRuns.Add(newDataRun);
                        DataRunAttribute newdataRun2 = new DataRunAttribute();
                        startingIndex++;
                        startingIndex = startingIndex + (startingIndex / _vhdReaderInstance.GetChunckRatio());
                        newdataRun2.VCNOffset = (length);
                        newdataRun2.ClusterLength = dataRun.ClusterLength - newDataRun.ClusterLength;
                        vhdDataRuns.Add(newdataRun2);
                    }
                    diskDataRuns.RemoveAt(0);
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up a cluster's successor in the cached FAT. FAT16 entries are 2 little-endian
        /// bytes at cluster × 2, so cluster 5 is read from bytes 10 and 11. Returns false, leaving
        /// the end marker in nextClusterNumber, when the table is missing or too short.
        /// </summary>
        private bool ReadNextClusterFromFAT(uint startClusterNumber, out uint nextClusterNumber)
        {
            bool result = false;
            nextClusterNumber = EndOfClusterChain2;
            byte[] buffer = GetFileAllocationTable();
            if (buffer != null && buffer.Length > 0)
            {
                int startIndex = (int)startClusterNumber * 2;
                if (buffer.Length >= startIndex + 2)
                {
                    nextClusterNumber = BitConverter.ToUInt16(buffer, startIndex);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Parses 32-byte directory entries in one cluster-sized buffer, creating a file or folder
        /// for each short entry and collecting long-name fragments in front of it. When the buffer
        /// is used up without finding the end-of-directory marker, it reads the next cluster from
        /// the FAT and calls itself with isOtherCluster set. One level of recursion is added per
        /// cluster.
        /// </summary>
        private bool ReadAllEntries(ref byte[] buffer, long parentNodeNumber, uint currentClusterNumber, bool isDeleted, bool isOtherCluster, bool isLongName)
        {
            bool result = true;
            if (buffer != null && buffer.Length > 0)
            {
                int index = 0;
                string name = string.Empty;
                // A continuation call resumes a long name left unfinished at the end of the
                // previous cluster; a fresh call discards any leftover text.
                if (isLongName)
                {
                    name = PartialName;
                }
                else
                {
                    PartialName = string.Empty;
                }
                // A new directory starts a new visited-cluster set, while continuation calls share
                // it.
                if (!isOtherCluster || _directoryChainClusters == null)
                {
                    _directoryChainClusters = new HashSet<uint>();
                }
                _directoryChainClusters.Add(currentClusterNumber);
                while (index + 32 <= buffer.Length)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    // A subdirectory's first cluster is rejected, with nothing parsed, when none
                    // of the checked bytes is a '.' (46), since a real subdirectory starts with
                    // '.' and '..' entries. The root region and continuation clusters skip this
                    // check.
                    if (!isOtherCluster && index == 0 && (parentNodeNumber != RootFolderNodeNumber) && (buffer[index] != 46 && buffer[index + 32] != 46 && buffer[index + 32 + 1] != 46))
                    {
                        result = false;
                        return result;
                    }
                    if (buffer[index] == 46 && buffer[index + 32] == 46 && buffer[index + 32 + 1] == 46)
                    {
                        // Skip the '.' and '..' entries.
                        index += 2 * 32;
                    }
                    else
                    {
                        // Moves index to the attribute byte at offset 11; each branch below
                        // restores the entry start or lets the entry readers subtract 11.
                        index += 11;
                        // A first name byte of 0 marks the end of the directory and ends parsing
                        // without following the chain. Entries whose first byte is 0xE5 are still
                        // parsed and flagged deleted later.
                        if (buffer[index - 11] == 0)
                        {
                            break;
                        }
                        else if (buffer[index] == 8)
                        {
                            // An attribute of exactly 0x08 is a volume label entry and is skipped.
                            index -= 11;
                            index += 32;
                        }
                        else if ((buffer[index] & 15) == 15)
                        {
                            // Long Entry Name
                            // Get Attribute, offset 11 - byte is equal to (0xF) 
                            index -= 11;
                            // Offset from starting index is equal to 1
                            string current = "";
                            if (name == null)
                            {
                                name = "";
                            }
                            // Each long-name entry holds 13 UTF-16 characters, in three pieces of
                            // 5, 6 and 2 characters. Replace turns 0xFFFF padding into zeros, and
                            // the zeros are then trimmed.
                            byte[] temp = new byte[10];
                            Array.Copy(buffer, index + 1, temp, 0, 10);
                            this.Replace(ref temp);
                            current += Encoding.Unicode.GetString(temp).TrimEnd('\0');
                            temp = null;
                            // Offset from starting index is equal to 14
                            temp = new byte[12];
                            Array.Copy(buffer, index + 14, temp, 0, 12);
                            this.Replace(ref temp);
                            current += Encoding.Unicode.GetString(temp).TrimEnd('\0');
                            temp = null;
                            // Offset from starting index is equal to 28
                            temp = new byte[4];
                            Array.Copy(buffer, index + 28, temp, 0, 4);
                            this.Replace(ref temp);
                            current += Encoding.Unicode.GetString(temp).TrimEnd('\0');
                            current = current.Replace("\0", string.Empty);
                            temp = null;
                            // Long-name entries are stored last part first, so each new fragment
                            // goes in front of the text gathered so far.
                            name = current + name;
                            PartialName = name;
                            index += 32;
                            isLongName = true;
                        }
                        else if ((buffer[index] & 16) == 16)
                        {
                            // Here Offset is of Attribute index has to be decremented by 11 the beginning at name and again incremented by 32 for next iteration 
                            // from  offset Attribute position
                            result = this.ReadDirectoryFromFATEntry(index, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            // The name is used by one short entry only; clearing it lets the next
                            // entry fall back to its short name unless new long-name entries come
                            // first.
                            isLongName = false;
                            name = null;
                            index -= 11;
                            index += 32;
                        }
                        else
                        {
                            // Here Offset is of Attribute index has to be decremented by 11 the beginning at name and again incremented by 32 for next iteration 
                            // from  offset Attribute position
                            result = this.ReadFileFromFATEntry(index, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            isLongName = false;
                            name = null;
                            index -= 11;
                            index += 32;
                        }
                    }
                }
                // Only a buffer read to its end continues; a stop request or the end-of-directory
                // marker leaves index short. Cluster 0, used for the root region, never continues.
                if (index >= buffer.Length && !IsClusterChainEnd(currentClusterNumber))
                {
                    uint clusterNumber = EndOfClusterChain1;
                    result = ReadNextClusterFromFAT(currentClusterNumber, out clusterNumber);
                    if (!IsClusterChainEnd(clusterNumber) && !_directoryChainClusters.Contains(clusterNumber))
                    {
                        long diskOffset = -1;
                        result = GetDiskOffsetFrom(clusterNumber, out diskOffset);
                        if (result)
                        {
                            result = _vhdReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                            if (result)
                            {
                                // The continuation's own result is not used; result reflects the
                                // FAT lookup, offset and read for the next cluster.
                                ReadAllEntries(ref buffer, parentNodeNumber, clusterNumber, isDeleted, true, isLongName);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// FAT16 values 0xFFF8 and above end a chain. Zero is also treated as an end, since it
        /// marks a free entry and stands for the root region here.
        /// </summary>
        private bool IsClusterChainEnd(UInt32 nextClusterNumber)
        {
            bool result = false;
            if (nextClusterNumber >= EndOfClusterChain16 || nextClusterNumber == 0)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Replaces each aligned two-byte pair equal to find with replace, by default 0xFF 0xFF
        /// with zeros. Returns true if any pair changed.
        /// </summary>
        private bool Replace(ref byte[] buffer, byte find = 0xFF, byte replace = 0x00)
        {
            bool result = false;
            if (buffer != null && buffer.Length > 0)
            {
                for (int i = 0; i + 1 < buffer.Length; i += 2)
                {
                    if (buffer[i] == find && buffer[i + 1] == find)
                    {
                        buffer[i] = buffer[i + 1] = replace;
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// startIndex arrives at the attribute byte and is moved back 11 to the entry start. The
        /// method fills a SysFile from the entry's fields, computes its data runs, then raises it.
        /// </summary>
        private bool ReadFileFromFATEntry(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool result = true;

            startIndex -= 11;

            SysFile currentFile = new SysFile();
            // A first name byte of 0xE5 marks a deleted entry; otherwise the file inherits the
            // deleted flag of the folder being read.
            if (0xE5 == buffer[startIndex])
            {
                currentFile.Deleted = true;
            }
            else
            {
                currentFile.Deleted = isDeleted;
            }

            currentFile.FileID = new FileID();
            // Takes the next node number; RaiseFileFoundEvent and AddFile may change it later.
            currentFile.FileID.FileNodeNumber = _nodeIterator;

            currentFile.FileID.ParentFolderID = new FolderID(
                _currentPartitionInfo.PartitionID.ReaderId,
                _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(),
                parentNodeNumber.ToString());

            _nodeIterator++;

            // Long name found.
            if (isLongName)
            {
                currentFile.Name = name.Trim();
            }
            // Joins the 8-byte base and 3-byte extension with a dot, for example "README  " and
            // "TXT" give README.TXT. For deleted entries, Encoding.ASCII decodes the leading 0xE5
            // as '?'.
            currentFile.ShortName = Encoding.ASCII.GetString(buffer, startIndex, 8).Trim() + "." + Encoding.ASCII.GetString(buffer, startIndex + 8, 3).Trim();
            ValidateName(currentFile);

            currentFile.Attributes = buffer[startIndex + 11];

            // Creation Date
            UInt16 creationTime = BitConverter.ToUInt16(buffer, startIndex + 14);
            UInt16 creationDate = BitConverter.ToUInt16(buffer, startIndex + 16);
            // FAT time packs hours in bits 11–15, minutes in bits 5–10 and seconds divided by two
            // in bits 0–4. For example, 0x6C2F decodes to 13:33:30. The date packs years since
            // 1980, month and day the same way, and a zero date gives DateTime.MinValue.
            currentFile.Created = creationDate == 0 ? DateTime.MinValue : new DateTime(
                                             (creationDate >> 9) + 1980,
                                             (creationDate & 0x01E0) >> 5,
                                             (creationDate & 0x001F),
                                             (creationTime >> 11),
                                             (creationTime & 0x07E0) >> 5,
                                             (creationTime & 0x001F) * 2);
            // Last Access
            UInt16 accessDate = BitConverter.ToUInt16(buffer, startIndex + 18);
            // The last-access field stores only a date, so the time part is midnight.
            currentFile.LastAccess = accessDate == 0 ? DateTime.MinValue : new DateTime(
                                             (accessDate >> 9) + 1980,
                                             (accessDate & 0x01E0) >> 5,
                                             (accessDate & 0x001F),
                                             0,
                                             0,
                                             0);
            // Modify Date
            UInt16 writeTime = BitConverter.ToUInt16(buffer, startIndex + 22);
            UInt16 writeDate = BitConverter.ToUInt16(buffer, startIndex + 24);
            currentFile.Modified = writeDate == 0 ? DateTime.MinValue : new DateTime(
                                         (writeDate >> 9) + 1980,
                                         (writeDate & 0x01E0) >> 5,
                                         (writeDate & 0x001F),
                                         writeTime >> 11,
                                         (writeTime & 0x07E0) >> 5,
                                         (writeTime & 0x001F) * 2);

            // (file') Content start cluster
            UInt32 fileDataClusterNumber = (uint)BitConverter.ToUInt16(buffer, startIndex + 20) << 16;
            // Adds the low 16 bits from offset 26 to the high 16 bits from offset 20; on FAT16 the
            // high word is normally zero.
            fileDataClusterNumber += BitConverter.ToUInt16(buffer, startIndex + 26);

            currentFile.ReaderStream = fileDataClusterNumber;

            // File size
            UInt64 sizeOnDisk;
            // The 32-bit size at offset 28 becomes both ActualSize and SizeOnDisk, so neither is
            // rounded up to whole clusters.
            currentFile.ActualSize = (long)(sizeOnDisk = BitConverter.ToUInt32(buffer, startIndex + 28));
            currentFile.SizeOnDisk = (long)sizeOnDisk;
            currentFile.IsDataResident = false;

            List<DataRunAttribute> vmReaderStream;
            // Runs are computed before the file is raised, so subscribers receive it with
            // VMReaderStream already filled.
            result = ConvertFAT16FileClustersChainToVHDDataRuns(currentFile, out vmReaderStream);
            currentFile.VMReaderStream = vmReaderStream;

            if (IsShown(currentFile))
                RaiseFileFoundEvent(currentFile);
            return result;
        }

        /// <summary>
        /// Builds a SysFolder from the entry at startIndex - 11, raises it, and queues it with its
        /// start cluster so ProcessPendingFolders will read its contents under its node number.
        /// </summary>
        private bool ReadDirectoryFromFATEntry(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool result = true;

            startIndex -= 11;

            SysFolder currentFolder = new SysFolder();
            if (0xE5 == buffer[startIndex])
            {
                currentFolder.Deleted = true;
            }
            else
            {
                currentFolder.Deleted = isDeleted;
            }

            // Entries read later from this folder's clusters use its node number as their parent.
            currentFolder.ParentFolderID = parentNodeNumber;
            currentFolder.FolderID = new FolderID(
                _currentPartitionInfo.PartitionID.ReaderId,
                _currentPartitionInfo.Offset.ToString(),
                _nodeIterator.ToString());
            currentFolder.FolderID.FolderNodeNumber = _nodeIterator;
            currentFolder.FolderID.PartitionID = _currentPartitionInfo.PartitionID;
            _nodeIterator++;

            // Long name found.
            if (isLongName)
            {
                currentFolder.Name = name;
            }
            // The folder short name keeps all 11 bytes without a dot, for example "DOCS       "
            // becomes DOCS.
            currentFolder.ShortName = Encoding.ASCII.GetString(buffer, startIndex, 11).Trim();
            ValidateName(currentFolder);

            currentFolder.Attributes = buffer[startIndex + 11];

            // Creation Date
            UInt16 creationTime = BitConverter.ToUInt16(buffer, startIndex + 14);
            UInt16 creationDate = BitConverter.ToUInt16(buffer, startIndex + 16);
            currentFolder.Created = creationDate == 0 ? DateTime.MinValue : new DateTime(
                                             (creationDate >> 9) + 1980,
                                             (creationDate & 0x01E0) >> 5,
                                             (creationDate & 0x001F),
                                             (creationTime >> 11),
                                             (creationTime & 0x07E0) >> 5,
                                             (creationTime & 0x001F) * 2);
            // Last Access
            UInt16 accessDate = BitConverter.ToUInt16(buffer, startIndex + 18);
            currentFolder.LastAccess = accessDate == 0 ? DateTime.MinValue : new DateTime(
                                             (accessDate >> 9) + 1980,
                                             (accessDate & 0x01E0) >> 5,
                                             (accessDate & 0x001F),
                                             0,
                                             0,
                                             0);
            // Modify Date
            UInt16 writeTime = BitConverter.ToUInt16(buffer, startIndex + 22);
            UInt16 writeDate = BitConverter.ToUInt16(buffer, startIndex + 24);
            currentFolder.Modified = writeDate == 0 ? DateTime.MinValue : new DateTime(
                                         (writeDate >> 9) + 1980,
                                         (writeDate & 0x01E0) >> 5,
                                         (writeDate & 0x001F),
                                         writeTime >> 11,
                                         (writeTime & 0x07E0) >> 5,
                                         (writeTime & 0x001F) * 2);

            // (file') Content start cluster
            long clusterNumber = (uint)BitConverter.ToUInt16(buffer, startIndex + 20) << 16;
            clusterNumber += BitConverter.ToUInt16(buffer, startIndex + 26);

            // Raising first lets AddFolder renumber the folder before it is queued, so the queued
            // key and the key in _allFolders agree. Queuing the same number twice makes
            // Dictionary.Add throw.
            if (IsShown(currentFolder))
            {
                RaiseFolderFoundEvent(currentFolder);
                this.AddFolderToPendingState(currentFolder, (uint)clusterNumber);
            }
            return result;
        }

        /// <summary>
        /// Gives an item without a long name its short name, and an item with neither a numbered
        /// NoName name, which is used for both fields.
        /// </summary>
        private void ValidateName(object fileSystemItem)
        {
            if (fileSystemItem is SysFile)
            {
                if (string.IsNullOrEmpty((fileSystemItem as SysFile).Name))
                {
                    if (string.IsNullOrEmpty((fileSystemItem as SysFile).ShortName))
                    {
                        (fileSystemItem as SysFile).Name = (fileSystemItem as SysFile).ShortName = NoNameFileName + (++_noNameFileIterator).ToString();
                    }
                    else
                    {
                        (fileSystemItem as SysFile).Name = (fileSystemItem as SysFile).ShortName;
                    }
                }
            }
            else if (fileSystemItem is SysFolder)
            {
                if (string.IsNullOrEmpty((fileSystemItem as SysFolder).Name))
                {
                    if (string.IsNullOrEmpty((fileSystemItem as SysFolder).ShortName))
                    {
                        (fileSystemItem as SysFolder).Name = (fileSystemItem as SysFolder).ShortName = NoNameFileName + (++_noNameFileIterator).ToString();
                    }
                    else
                    {
                        (fileSystemItem as SysFolder).Name = (fileSystemItem as SysFolder).ShortName;
                    }
                }
            }
        }

        private bool IsShown(object fileSystemItem)
        {
            return true;
        }

        /// <summary>
        /// Mirrors RaiseFolderFoundEvent for files. A file whose parent is the root or already in
        /// _allFolders is stored by AddFile and announced; any other file waits in _allPendingFiles
        /// and, if its number is taken, also goes into _allDuplicateFiles. _allFolders must already
        /// exist, which NormalScan ensures by raising the root folder first.
        /// </summary>
        private void RaiseFileFoundEvent(SysFile file)
        {
            if (file != null)
            {
                if (_allFiles == null)
                {
                    _allFiles = new HashSet<long>();
                }
                if (file.FileID.ParentFolderID.FolderNodeNumber == RootFolderNodeNumber || _allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    AddFile(file, ref _allFiles);
                    if (this.eFileFoundEvent != null)
                    {
                        eFileFoundEvent(file);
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

                    if (_allFiles.Contains(file.FileID.FileNodeNumber))
                    {
                        if (this._allDuplicateFiles == null)
                        {
                            this._allDuplicateFiles = new Dictionary<long, SysFile>();
                        }
                        this._allDuplicateFiles.Add(file.FileID.FileNodeNumber, file);
                    }
                }
            }
        }

        /// <summary>
        /// Records a folder and its first cluster under the same node number so
        /// ProcessPendingFolders can pair them. Dictionary.Add throws if that number is already
        /// queued.
        /// </summary>
        private bool AddFolderToPendingState(SysFolder currentFolder, uint clusterNumber)
        {
            bool result = true;
            if (this._allPendingFolders == null)
            {
                this._allPendingFolders = new Dictionary<long, SysFolder>();
            }
            //Pending folders
            this._allPendingFolders.Add(currentFolder.FolderID.FolderNodeNumber, currentFolder);

            if (_allPendingFolderClusters == null)
            {
                _allPendingFolderClusters = new Dictionary<long, uint>();
            }
            //Pending folders cluster
            _allPendingFolderClusters.Add(currentFolder.FolderID.FolderNodeNumber, clusterNumber);
            return result;
        }

        /// <summary>
        /// Empties all collections and restarts the counters, so node numbers begin again at 1. The
        /// cached FAT, the parsed boot sector and the partition info are kept.
        /// </summary>
        private void Reset()
        {
            if (_allFiles != null && _allFiles.Count > 0)
            {
                _allFiles.Clear();
            }
            if (this._allFolders != null && this._allFolders.Count > 0)
            {
                this._allFolders.Clear();
            }
            if (this._allPendingFiles != null && this._allPendingFiles.Count > 0)
            {
                this._allPendingFiles.Clear();
            }
            if (this._allPendingFolders != null && this._allPendingFolders.Count > 0)
            {
                this._allPendingFolders.Clear();
            }
            if (this._allDuplicateFiles != null && this._allDuplicateFiles.Count > 0)
            {
                this._allDuplicateFiles.Clear();
            }
            if (this._allDuplicateFolders != null && this._allDuplicateFolders.Count > 0)
            {
                this._allDuplicateFolders.Clear();
            }
            if (this._allProcessedFolderNodeNumbers != null && this._allProcessedFolderNodeNumbers.Count > 0)
            {
                this._allProcessedFolderNodeNumbers.Clear();
            }
            if (_allPendingFolderClusters != null && _allPendingFolderClusters.Count > 0)
            {
                _allPendingFolderClusters.Clear();
            }
            _currentReadBytes = 0;
            _count = 1;
            _noNameFileIterator = 0;
            _nodeIterator = 1;
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the instance; it only clears managed
        /// collections.
        /// </summary>
        ~FAT16Reader()
        {
            Reset();
        }
        #region IFileSystemReader Members

        /// <summary>
        /// Returns the objects stored under the folder's node number, which are the folder itself
        /// and its files. Each file is first passed to the image reader's
        /// FileSystemReader_eFileFoundEvent. Returns null if a stop was requested, nothing has been
        /// scanned, or the bucket is empty. It clears the stop flag so later calls and scans start
        /// uncancelled.
        /// </summary>
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            object[] result = null;
            if (this._isStopScan)
            {
                return result;
            }
            if (_allFolders != null && _allFolders.Count > 0)
            {
                Dictionary<long, object> folders = _allFolders[p_objFolderID.FolderNodeNumber];
                foreach (var file in folders.Values)
                {
                    if (this._isStopScan)
                    {
                        break;
                    }
                    if (file is SysFile)
                        this._vhdReaderInstance.FileSystemReader_eFileFoundEvent(file as SysFile);
                }
                if (folders != null && folders.Values != null && folders.Values.Count > 0)
                {
                    result = folders.Values.ToArray();
                }
            }
            this._isStopScan = false;
            return result;
        }

        /// <summary>
        /// Ignores both arguments and returns the partition info filled by GetPartitionInformation.
        /// </summary>
        public PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset)
        {
            return _currentPartitionInfo;
        }

        /// <summary>
        /// Runs a full scan in a fixed order: clear the stop flag, Reset, root folder, orphan
        /// folder, root directory region, then every queued subfolder. Each step runs only if the
        /// previous one returned true, and GetPartitionInformation must have succeeded beforehand.
        /// </summary>
        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            this._isStopScan = false;
            Reset();
            bool result = false;
            result = this.CreateRootFolder();
            if (result)
            {
                result = this.CreateOrphanFolder();
                if (result)
                {
                    result = this.ReadRootDirectory();
                    if (result)
                    {
                        result = ProcessPendingFolders(_allPendingFolders, _allPendingFolderClusters);
                    }
                }
            }
            return result;
        }

        public long PartitionOffset
        {
            get
            {
                return _currentPartitionInfo.Offset;
            }
            set
            {
                // Creates the partition info on first use, so the offset can be set before
                // GetPartitionInformation runs.
                if (this._currentPartitionInfo == null)
                {
                    this._currentPartitionInfo = new PartitionInfo();
                }
                this._currentPartitionInfo.Offset = value;
            }
        }

        public string ReaderID
        {
            get
            {
                return this._currentPartitionInfo.PartitionID.ReaderId;
            }
            set
            {
                this._currentPartitionInfo.PartitionID.ReaderId = value;
            }
        }

        /// <summary>
        /// Only sets the flag; the running loops see it at their next check and stop early, leaving
        /// the collections partly filled.
        /// </summary>
        public void StopScan()
        {
            this._isStopScan = true;
        }

        /// <summary>
        /// Raised once per file accepted by RaiseFileFoundEvent, after it has been stored and its
        /// path set.
        /// </summary>
        public event DelFileFound eFileFoundEvent;

        public event DelFolderFound eFolderFoundEvent;

        public event DelGetActualOffset eGetActualOffset;

        public event DelGetBuffer eGetBufferEvent;

        public event UpdatePercent eUpdatePercent;

        #endregion IFileSystemReader Members
    }
}
