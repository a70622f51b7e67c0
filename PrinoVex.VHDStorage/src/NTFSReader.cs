using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using TORTEZA.FileSystemReader;
using TORTEZA.FileSystemItems;
using log4net;
using log4net.Config;
using PrinoVex.VHDStorage.Core;
using PrinoVex.VHDStorage.IO;


namespace PrinoVex.VHDStorage
{
    /// <summary>
    /// Represents NTFS Reader.This class contains complete implementation of 
    /// NTFS file system to read NTFS from VHD/VHDX.
    /// </summary>
    public class NTFSReader : IFileSystemReader
    {
        #region Public Constants and fields

        /// <summary>
        /// Default no name value.
        /// </summary>
        public const string NoName = "NoName";

        /// <summary>
        /// File extensions of report file
        /// </summary>
        public const string ReportFileExtension = ".csv";

        /// <summary>
        /// CSV file name of all file reports.
        /// </summary>
        public const string AllFilesCSVReportFileName = "AllFiles";

        /// <summary>
        /// CSV file name of all folder reports.
        /// </summary>
        public const string AllFoldersCSVReportFileName = "AllFolders";

        /// <summary>
        /// CSV file name of all duplicate file reports.
        /// </summary>
        public const string AllDuplicateFilesCSVReportFileName = "AllDuplicateFiles";

        /// <summary>
        /// CSV file name of all duplicate folder reports.
        /// </summary>
        public const string AllDuplicateFoldersCSVReportFileName = "AllDuplicateFolders";

        /// <summary>
        /// CSV file name of all orphan records.
        /// </summary>
        public const string AllOrphanCSVReportFileName = "AllOrphansReport";

        /// <summary>
        /// All orphan report header
        /// </summary>
        public const string AllOrphanCSVReportHeader = "Name, MFT Record Number, Parent MFT Record Number";

        /// <summary>
        /// Root directory offset in NTFS.
        /// It is constant value i.e. 5
        /// </summary>
        public const long RootFolderNodeNumber = 5;

        /// <summary>
        /// Orphan folder node number.
        /// It is constant value i.e. -1
        /// </summary>
        public const long OrphanFolderNodeNumber = -1;

        /// <summary>
        /// Set true to include system files/system folders etc.
        /// Set false to exclude system files/system folder etc.
        /// </summary>
        public const bool IsSystemFileShown = true;

        #endregion

        #region Private fields

        /// <summary>
        /// Current vhd reader instance.
        /// </summary>
        private VHDReader _vhdReaderInstance = null;

        /// <summary>
        /// Partition information.
        /// </summary>
        private PartitionInfo _currentPartitionInfo = null;

        /// <summary>
        /// All deleted file found in current partition.
        /// </summary>
        private HashSet<long> _allFiles = null;

        /// <summary>
        /// All deleted folder found in current partition.
        /// </summary>
        private Dictionary<long, Dictionary<long, object>> _allFolders = null;

        /// <summary>
        /// All deleted file data, if duplicates are found.
        /// </summary>
        private Dictionary<long, SysFile> _allDuplicateFiles = null;

        /// <summary>
        /// All deleted folder data, if duplicates are found.
        /// </summary>
        private Dictionary<long, SysFolder> _allDuplicateFolders = null;

        /// <summary>
        /// All pending folders, parent folders not found as yet during scanning.
        /// </summary>
        private Dictionary<long, SysFolder> _allPendingFolders = null;

        /// <summary>
        /// All pending files, parent folders not found as yet during scanning.
        /// </summary>
        private Dictionary<long, SysFile> _allPendingFiles= null;

        /// <summary>
        /// CSV Writers for each type of reports.
        /// </summary>
        private CSVWriter[] _csvWriter = new CSVWriter[7];

        /// <summary>
        /// Current bytes read.
        /// </summary>
        private long _currentBytesRead = 0;

        /// <summary>
        /// Previously updated percentage.
        /// </summary>
        private int _previousUpdatedPercentage = 0;

        /// <summary>
        /// Current mftNodeNumber.
        /// </summary>
        private long _mftNodeNumber = uint.MaxValue;

        /// <summary>
        /// For output file naming
        /// </summary>
        static int Count = 1;

        /// <summary>
        /// NoName-No name for deleted/orphan folder/file. just static iteration number.
        /// </summary>
        static int NoNameFileNameIter = 0;

        /// <summary>
        /// Orphans report file name.
        /// </summary>
        private string _orphansReportFileName = string.Empty;

        /// <summary>
        /// Directory path of all CSV reports.
        /// </summary>
        public static string AllCSVReportDirectoryPath = @"C:\Users\" + System.Environment.UserName + @"\Desktop\PrinoVex\";

        /// <summary>
        /// Boolean value the whether the current scan is stopped or not.
        /// </summary>
        private volatile bool _isStopScan = false;

        #endregion

        #region LogManager Creation

        /// <summary>
        /// LogManager instance for debugging and shipping logging.
        /// </summary>
        private static readonly log4net.ILog LoggerInstance = log4net.LogManager.GetLogger(typeof(VHDReader));

        #endregion

        #region Public Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="NTFSReader" /> class.
        /// </summary>
        /// <param name="vhdReader">VHD reader instance.</param>
        /// <param name="partitionInfo">Partition info.</param>
        public NTFSReader(VHDReader vhdReader, PartitionInfo partitionInfo)
        {
            // Loads log4net settings from the application configuration each time a reader is
            // built; LoggerInstance is registered under the VHDReader type, so this class logs
            // under that logger's name.
            XmlConfigurator.Configure();
            // Both arguments are needed by nearly every method: the VHD reader performs all disk
            // reads and supplies the image file name used in every path, and the partition info
            // supplies the offset, cluster size, label and the IDs copied into each FolderID.
            if (vhdReader == null || partitionInfo == null)
            {
                throw new NotImplementedException("Parameters not null exception");
            }

            _vhdReaderInstance = vhdReader;
            _currentPartitionInfo = partitionInfo;
        } 

        /// <summary>
        /// Finalizes an instance of the <see cref="NTFSReader" /> class.
        /// </summary>
        ~NTFSReader()
        {
            // Clears and drops the scan maps when the object is collected; Reset only touches
            // managed collections and counters.
            this.Reset();
        }

        #endregion

        #region IFileSystemReader Implementation

        /// <summary>
        /// Gets or sets MFT start offset
        /// </summary>
        public long MFTStartOffset
        {
            // Set only by GetNTFSPartitionLabel, so it stays 0 until GetPartitionInformation has
            // run; ReadMasterFileTable reads the MFT's first record from this disk offset.
            get;
            private set;
        }

        /// <summary>
        /// Reset the partition information.
        /// </summary>
        private void Reset()
        {
            // Each scan map is cleared and then set to null, so every NormalScan starts empty; the
            // maps are created again on first use by RaiseFileFoundEvent, RaiseFolderFoundEvent,
            // AddFile and AddFolder.
            if (_allFiles != null && _allFiles.Count > 0)
            {
                _allFiles.Clear();
            }
            _allFiles = null;
            if (_allFolders != null && _allFolders.Count > 0)
            {
                _allFolders.Clear();
            }
            _allFolders = null;
            if (_allPendingFiles != null && _allPendingFiles.Count > 0)
            {
                _allPendingFiles.Clear();
            }
            _allPendingFiles = null;
            if (_allPendingFolders != null && _allPendingFolders.Count > 0)
            {
                _allPendingFolders.Clear();
            }
            _allPendingFolders= null;

            if (_allDuplicateFiles != null && _allDuplicateFiles.Count > 0)
            {
                _allDuplicateFiles.Clear();
            }
            _allDuplicateFiles = null;
            if (_allDuplicateFolders != null && _allDuplicateFolders.Count > 0)
            {
                _allDuplicateFolders.Clear();
            }
            _allDuplicateFolders = null;


            // The byte count and the synthetic node counter start over. Numbers handed to
            // colliding entries count upward from uint.MaxValue (4294967295), at or above the
            // largest value a 32-bit record-number field can hold.
            _currentBytesRead = 0;
            _mftNodeNumber = uint.MaxValue;
            
        }

        /// <summary>
        /// Get the destination report path.
        /// </summary>
        /// <returns>Destination path</returns>
        private string GetDestinationReportPath()
        {
            // Keeps only the text after the last backslash of the image path; for
            // D:\images\disk1.vhd this gives disk1.vhd followed by a backslash.
            string VHDPath = _vhdReaderInstance.FilePath.Substring(_vhdReaderInstance.FilePath.LastIndexOf(@"\") + 1) + @"\";
            // Appends the image name and the partition label to the static report directory,
            // stores the result back into that static field, which every NTFSReader instance
            // shares, and returns it.
            AllCSVReportDirectoryPath = AllCSVReportDirectoryPath + VHDPath + _currentPartitionInfo.PartitionLabel + @"\";
            return AllCSVReportDirectoryPath;
        }

        /// <summary>
        /// Create destination report path.
        /// </summary>
        /// <param name="reportPath">Report path.</param>
        /// <returns>True, if successfully created the directory. Else, False.</returns>
        private bool CreateDestinationReportPath(string reportPath)
        {
            // An existing directory counts as success without any attempt to create it.
            bool bStatus = Directory.Exists(reportPath);

            if (!bStatus)
            {
                try
                {
                    // CreateDirectory also creates missing intermediate folders; an exception is
                    // logged with its stack trace and reported as false rather than passed on.
                    DirectoryInfo directoryInfo = Directory.CreateDirectory(reportPath);
                    bStatus = directoryInfo.Exists;
                }
                catch (Exception ex)
                {
                    LoggerInstance.Error("Failed to create path :" + reportPath);
                    LoggerInstance.Error(ex.StackTrace);
                }
            }

            return bStatus;
        }

        /// <summary>
        /// Create CSV Reports.
        /// </summary>
        /// <returns>True, if successfully created. Else, False.</returns>
        private bool CreateCSVReports()
        {
            bool bStatus = false;
            // Increments the static Count shared by all instances; NormalScan calls this at the
            // start of each scan and ignores the returned value.
            NTFSReader.Count++;
            return bStatus;
        }

        /// <summary>
        /// Read NTFS partition information.
        /// </summary>
        /// <param name="currentPartitionInfo">Current partition information.</param>
        /// <returns>True, if successfully read partition information. Else, false.</returns>
        private bool ReadNTFSPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool bStatus = false;
            byte[] dataBuffer = null;
            // A boot sector already held by the partition info is reused when it spans at least
            // one full sector; otherwise one sector is read from the partition's first byte.
            if (currentPartitionInfo.BootSector != null && currentPartitionInfo.BootSector.Length >= VHDReader.SectorSize)
            {
                bStatus = true;
                dataBuffer = currentPartitionInfo.BootSector;
            }
            else
            {
                bStatus = _vhdReaderInstance.GetDataBufferFromDiskOffset(currentPartitionInfo.Offset, out dataBuffer, VHDReader.SectorSize);
            }

            // NTFS boot sector layout: a 2-byte bytes-per-sector value at 0x0B, followed directly
            // by a 1-byte sectors-per-cluster value at 0x0D.
            int startIndex = 0;
            startIndex += 11;           //skip eleven bytes from zero i.e. offset 0x000B
            currentPartitionInfo.BytesPerSectors = BitConverter.ToUInt16(dataBuffer, startIndex);
            startIndex += 2;
            currentPartitionInfo.SectorsPerCluster = dataBuffer[startIndex];
            startIndex++;
            // Example: 512 bytes per sector and 8 sectors per cluster give 4096 bytes per cluster,
            // the factor that GetNTFSPartitionLabel and ReadDataRun multiply every cluster number
            // by.
            currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors * currentPartitionInfo.SectorsPerCluster;
            // Besides the label, this call sets MFTStartOffset, so it must complete before
            // ReadMasterFileTable; the buffer passed by ref is replaced there with the volume
            // record's bytes.
            currentPartitionInfo.PartitionLabel = this.GetNTFSPartitionLabel(ref dataBuffer, ref currentPartitionInfo);
            // The filled-in object becomes this reader's partition info, replacing the one given
            // to the constructor, so later path building uses the label read here.
            this._currentPartitionInfo = currentPartitionInfo;
            
            return bStatus;
        }

        
        /// <summary>
        /// Get NTFS Partition Label.
        /// </summary>
        private string GetNTFSPartitionLabel(ref byte[] dataBuffer, ref PartitionInfo currentPartitionInfo)
        {
            string volumeLabel = string.Empty;

            int startIndex = 0;
            // Offset 48 (0x30) of the boot sector holds the 8-byte cluster number where the MFT
            // begins.
            startIndex += 48; 
            // Cluster index of MFT
            if ((startIndex + 8) < dataBuffer.Length)
            {
                // Example: MFT cluster 786432 with 4096-byte clusters lies 3221225472 bytes into
                // the partition; with the partition at disk offset 1048576, MFTStartOffset becomes
                // 3222274048.
                long volumeRecordIndex = BitConverter.ToInt64(dataBuffer, startIndex) * currentPartitionInfo.BytesPerCluster;
                this.MFTStartOffset = volumeRecordIndex + currentPartitionInfo.Offset;
                // The volume record is the MFT record with index 3, so its disk offset is the MFT
                // start plus three record sizes.
                volumeRecordIndex = volumeRecordIndex + currentPartitionInfo.Offset + 3 * Common.MFTRecordSize;

                dataBuffer = null;
                // The read status is not checked here; a null or too-short buffer makes
                // GetPartitionLabelFromMFTRecord return an empty label.
                this._vhdReaderInstance.GetDataBufferFromDiskOffset(volumeRecordIndex, out dataBuffer, Common.MFTRecordSize);

                return this.GetPartitionLabelFromMFTRecord(dataBuffer);
            }
            // Reached only when the boot sector buffer is too short for the MFT cluster field;
            // MFTStartOffset is then left as it was.
            return volumeLabel;
        }

        /// <summary>
        /// Get Partition label from MFT Record, provided MFT File record buffer is of $Volume MFT record
        /// </summary>
        /// <param name="mftFileEntry">MFT File record bytes</param>
        /// <returns>Partition Label</returns>
        private string GetPartitionLabelFromMFTRecord(byte[] mftFileEntry)
        {
            string volumeLabel = string.Empty;
            // Offset 0x14 of an MFT record holds the 2-byte offset of its first attribute; the
            // record must be long enough to read it.
            int startIndex = 0x0014;
            uint attributeLength = 0;
            if (mftFileEntry == null || mftFileEntry.Length < startIndex + 2)
            {
                return volumeLabel;
            }
            // Offset of first attribute
            startIndex = BitConverter.ToUInt16(mftFileEntry, startIndex);
            if (startIndex + 8 > mftFileEntry.Length)
            {
                return volumeLabel;
            }
            // startIndex first points at the attribute type; after the +4 it points at the 4-byte
            // attribute length, the layout each loop pass expects.
            uint attributeIdentifer = BitConverter.ToUInt32(mftFileEntry, startIndex);
            startIndex += 4;
            while (startIndex < mftFileEntry.Length)
            {
                // Type 0 stops the walk with the label found so far.
                if (0 == attributeIdentifer)
                {
                    break;
                }
                // Type 0x60 is listed as the volume-name attribute in IsValidAttributeIdentifier;
                // only the first such attribute is read, and the loop ends right after it.
                if (0x60 == attributeIdentifer)
                {
                    //0x 0000 0060
                    attributeLength = BitConverter.ToUInt32(mftFileEntry, startIndex);
                    // startIndex - 4 is the attribute start, so the length must cover at least a
                    // 24-byte resident header and must not run past the record end.
                    if (attributeLength < 24 || attributeLength > mftFileEntry.Length - (startIndex - 4))
                    {
                        break;
                    }
                    startIndex += 4;
                    // Only resident names are read: the byte at +8 of the header is 0. A
                    // non-resident volume name leaves the label empty, and the default below is
                    // not applied.
                    if (0 == mftFileEntry[startIndex])
                    {
                        // atributeStartIndex is the header start; the 4-byte content length at +16
                        // and content offset at +20 follow, and the label is UTF-16 text at header
                        // start plus content offset. Example: content length 14 at offset 24
                        // decodes 7 characters.
                        int atributeStartIndex = startIndex - 8;
                        startIndex += 8;
                        uint contentLength = BitConverter.ToUInt32(mftFileEntry, startIndex);
                        startIndex += 4;
                        uint contentOffset = BitConverter.ToUInt32(mftFileEntry, startIndex);
                        startIndex += 4;
                        // The content must lie inside the attribute; otherwise the label stays
                        // empty and falls back to Common.DefaultPartitionLabel.
                        if ((long)contentOffset + contentLength <= attributeLength)
                        {
                            volumeLabel = Encoding.Unicode.GetString(mftFileEntry, atributeStartIndex + (int)contentOffset, (int)contentLength);
                        }
                        if (string.IsNullOrEmpty(volumeLabel))
                        {
                            volumeLabel = Common.DefaultPartitionLabel;
                        }
                    }
                    startIndex += (int)attributeLength;
                    break;
                }
                // For any other type, read its length and jump from the attribute start
                // (startIndex - 4) to the next attribute, applying the same bounds checks before
                // reading the next type.
                attributeLength = BitConverter.ToUInt32(mftFileEntry, startIndex);
                if (attributeLength < 24 || attributeLength > mftFileEntry.Length - (startIndex - 4))
                {
                    break;
                }
                startIndex = startIndex - 4;
                startIndex += (int)attributeLength;
                if (startIndex + 8 > mftFileEntry.Length)
                {
                    break;
                }
                attributeIdentifer = BitConverter.ToUInt32(mftFileEntry, startIndex);
                startIndex += 4;
            }
            return volumeLabel;
        }

        /// <summary>
        /// Create root folder.
        /// </summary>
        /// <returns></returns>
        private bool CreateRootFolder()
        {
            // The root is built as node 5 with itself as parent, so RaiseFolderFoundEvent accepts
            // it at once and ReadPath resolves it without any lookup; ReadPath, called from
            // AddFolder, rebuilds the FolderPath set here.
            bool bStatus = true;
            SysFolder sysRootFolder = new SysFolder();
            sysRootFolder.Name = Common.RootFolderName;
            sysRootFolder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + sysRootFolder.Name;
            sysRootFolder.FolderType = SysFolderType.NTFSDirectory;
            sysRootFolder.FolderID = new FolderID(this._currentPartitionInfo.PartitionID.ReaderId, this._currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), RootFolderNodeNumber.ToString());
            sysRootFolder.FolderID.FolderNodeNumber = RootFolderNodeNumber;
            sysRootFolder.ParentFolderID = RootFolderNodeNumber;
            this.RaiseFolderFoundEvent(sysRootFolder);
            return bStatus;
        }

        /// <summary>
        /// Create orphan folder
        /// </summary>
        /// <returns>True, if successfully created. Else, false.</returns>
        private bool CreateOrphanFolder()
        {
            // The orphan folder is node -1 with the root as parent, and entries whose parent
            // cannot be found are re-parented to it. It must be registered before any MFT entry,
            // because ReadPath begins every non-root lookup at _allFolders[-1][-1] and the
            // dictionary indexer throws if that key is missing.
            bool bStatus = true;
            SysFolder sysOrphanFolder = new SysFolder();
            sysOrphanFolder.Name = Common.OrphanFolderName;
            sysOrphanFolder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + sysOrphanFolder.Name;
            sysOrphanFolder.FolderType = SysFolderType.NTFSDirectory;
            sysOrphanFolder.FolderID = new FolderID(this._currentPartitionInfo.PartitionID.ReaderId, this._currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), OrphanFolderNodeNumber.ToString());
            sysOrphanFolder.FolderID.FolderNodeNumber = OrphanFolderNodeNumber;
            sysOrphanFolder.ParentFolderID = RootFolderNodeNumber;
            this.RaiseFolderFoundEvent(sysOrphanFolder);
            return bStatus;
        }

        /// <summary>
        /// Adds folder to existing available list of all deleted folders
        /// </summary>
        /// <param name="folder">Deleted folder</param>
        /// <param name="allFolders">List of all deleted folders</param>
        /// <returns>true, if successfully added. Else, false</returns>
        private bool AddFolder(SysFolder folder, ref Dictionary<long, Dictionary<long, object>> allFolders)
        {
            // Registers a folder in the two-level map: the outer key is the folder's node number,
            // and the inner map holds the folder itself under that same number, with its files
            // added later by AddFile under their own numbers.
            bool bStatus = false;
            if (folder != null)
            {
                if (allFolders == null)
                {
                    allFolders = new Dictionary<long, Dictionary<long, object>>();
                }
                // A folder that carries node 5 takes the root's name, whatever name its record
                // held.
                if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                {
                    folder.Name = Common.RootFolderName;
                }
                // The path is built before any renumbering, from the parent chain already in the
                // map.
                this.ReadPath(folder);

                // Collisions take the next synthetic number. Example: if folder 37 is already
                // registered and the counter is 4294967295, this folder becomes 4294967295 and the
                // counter moves to 4294967296.
                while (allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    folder.FolderID.FolderNodeNumber = _mftNodeNumber++;
                }

                // After the loop the number is free, so this creates an empty slot that the next
                // lines fill with a new inner map.
                if (!allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    allFolders.Add(folder.FolderID.FolderNodeNumber, null);
                }
                if (allFolders[folder.FolderID.FolderNodeNumber] == null)
                {
                    allFolders[folder.FolderID.FolderNodeNumber] = new Dictionary<long, object>();
                }
                allFolders[folder.FolderID.FolderNodeNumber].Add(folder.FolderID.FolderNodeNumber, folder);
                bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// Adds a file to existing all deleted files.
        /// </summary>
        /// <param name="file">Deleted file</param>
        /// <param name="allFiles">List of all deleted files</param>
        /// <returns>True, if successfully added. Else, False</returns>
        private bool AddFile(SysFile file, ref HashSet<long> allFiles)
        {
            // Places a file inside its parent folder's inner map, keyed by the file's node number.
            bool bStatus = false;
            if (file != null)
            {
                if (allFiles == null)
                {
                    allFiles = new HashSet<long>();
                }
                // FilePath is a list because ReadPath appends the computed path to it each time it
                // runs for this file.
                if (file.FilePath == null)
                {
                    file.FilePath = new List<string>();
                }
                this.ReadPath(file);

                // Renumbers while the number is already in allFiles, using the same counter as
                // folders.
                while (allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _mftNodeNumber++;
                }

                // _allFolders must already exist, which CreateRootFolder guarantees. If the parent
                // has no slot yet, one is created that holds files but no folder entry under the
                // parent's own number.
                if (!_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    _allFolders.Add(file.FileID.ParentFolderID.FolderNodeNumber, null);
                }
                if (_allFolders[file.FileID.ParentFolderID.FolderNodeNumber] == null)
                {
                    _allFolders[file.FileID.ParentFolderID.FolderNodeNumber] = new Dictionary<long, object>();
                }
                // Dictionary.Add throws if a node with this number is already in that folder's
                // inner map.
                _allFolders[file.FileID.ParentFolderID.FolderNodeNumber].Add(file.FileID.FileNodeNumber, file);
                bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// Read Master File Table (MFT).
        /// </summary>
        /// <returns>True, if successfully read. Else, False.</returns>
        private bool ReadMasterFileTable()
        {
            this._previousUpdatedPercentage = 0;
            bool bStatus = false;
            
            //Get MFT first record buffer
            byte[] dataBuffer = null;
            
            //Read at once for 1024 bytes of data for 
            bStatus = _vhdReaderInstance.GetDataBufferFromDiskOffset(this.MFTStartOffset, out dataBuffer, Common.MFTRecordSize);
            // Counts the first record's bytes in the running total that Reset clears; that record
            // is the MFT's own entry.
            this._currentBytesRead += dataBuffer.Length;

            //Update current reading percentage
            _previousUpdatedPercentage = 0;
            // The MFT walk reports 0 to 50 percent; the pending-folder and pending-file passes
            // cover 50 to 100.
            this._vhdReaderInstance.RaisePercentageEvent(0);

            if (bStatus)
            {
                //Get first mft record node
                object mftNode = null;
                // Record 0 describes the MFT itself; its data runs say where all later records are
                // stored on disk. It is also raised as a file like any other entry.
                bStatus = this.GetMFTFile(0, ref dataBuffer, out mftNode);
                if (bStatus)
                {
                    SysFile mftFile = mftNode as SysFile;
                    if (this.IsMFTEntryShown(mftNode))
                    {
                        this.RaiseFileFoundEvent(mftNode as SysFile);
                    }

                    // Records are parsed at steps of the record size. The first piece starts one
                    // record in so record 0 is not parsed twice; for every later piece the index
                    // is reset to 0.
                    int mftRecordIndex = Common.MFTRecordSize;

                    // bytesRead counts record-sized steps, starting at one record for record 0,
                    // and ends the walk once it reaches the MFT's ActualSize.
                    long bytesRead = 0;

                    // Only a non-resident MFT data stream is walked; with resident data only
                    // record 0 is reported.
                    if (!mftFile.IsDataResident )
                    {
                        // ReadAttributeData stores the decoded run list in VMReaderStream when the
                        // data is non-resident.
                        List<DataRunAttribute> dataRuns = (mftFile.VMReaderStream as List<DataRunAttribute>);

                        mftRecordIndex = Common.MFTRecordSize;
                        long dataRunCurrentOffset = 0;
                        bytesRead = Common.MFTRecordSize;
                        int percent = 0;
                        // Each NTFS run holds pieces built by ReadVHDDataRun: the run itself for a
                        // fixed image, or one piece per touched block for a dynamic image.
                        foreach (DataRunAttribute dr in dataRuns)
                        {
                            if (this._isStopScan)
                            {
                                break;
                            }

                            foreach (DataRunAttribute lDR in dr.VHDDataRuns)
                            {
                                if (this._isStopScan)
                                {
                                    break;
                                }

                                // Both image types read from the piece's VCNOffset; for any other
                                // type the offset left from the previous piece is reused.
                                if (this._vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Fixed)
                                {
                                    dataRunCurrentOffset = lDR.VCNOffset;
                                }
                                else if (this._vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Dynamic)
                                {
                                    dataRunCurrentOffset = lDR.VCNOffset;
                                }

                                // Reads the whole piece into dataBuffer, replacing the previous
                                // buffer; a failed or empty read skips the piece without advancing
                                // bytesRead.
                                bStatus = this._vhdReaderInstance.ReadVHDDataRun(dataRunCurrentOffset, out dataBuffer, (int)lDR.ClusterLength);
                                if (bStatus && dataBuffer != null && dataBuffer.Length > 0)
                                {
                                    for (; mftRecordIndex < dataBuffer.Length;
                                        mftRecordIndex += Common.MFTRecordSize, bytesRead += Common.MFTRecordSize)
                                    {
                                        if (this._isStopScan)
                                        {
                                            break;
                                        }
                                        // Stops the whole walk once the record count covers the
                                        // MFT's real size, even when the current buffer holds
                                        // more; bytes past ActualSize are never parsed.
                                        if (bytesRead >= mftFile.ActualSize)
                                        {
                                            return true;
                                        }

                                        //Update current reading percentage
                                        percent = (int)((bytesRead * 100) / mftFile.ActualSize);
                                        // Example: ActualSize 262144 and bytesRead 131072 give 50,
                                        // reported as 25. Each new value is sent once, halved to
                                        // fit the 0 to 50 band, and a value of 100 would be sent
                                        // as 45.
                                        if (percent > 0 && percent <= 100 && this._previousUpdatedPercentage != percent)
                                        {
                                            this._previousUpdatedPercentage = percent;
                                            if (percent == 100)
                                            {
                                                percent = 90;
                                            }
                                            this._vhdReaderInstance.RaisePercentageEvent((percent / 2));
                                        }

                                        // GetMFTFile applies the record's fixups in place inside
                                        // dataBuffer and returns either one node or, for an entry
                                        // with several parent folders, an ArrayList of clones, one
                                        // per parent.
                                        bStatus = this.GetMFTFile(mftRecordIndex, ref dataBuffer, out mftNode);
                                        if (mftNode is ArrayList)
                                        {
                                            foreach (object _mftNode in (mftNode as ArrayList))
                                            {
                                                this.RaiseMFTEntry(bStatus, _mftNode);
                                            }
                                        }
                                        else
                                        {
                                            this.RaiseMFTEntry(bStatus, mftNode);
                                        }
                                    }
                                    // Pieces after the first contain no record 0, so parsing
                                    // starts at their first byte.
                                    mftRecordIndex = 0;
                                }
                            }
                        }
                    }
                }
            }
            return bStatus;
        }

       
        /// <summary>
        /// Get mft file.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <param name="dataBuffer">Databuffer</param>
        /// <param name="mftNode">MFT node.</param>
        /// <returns>True, if successfully read MFT File. Else, False.</returns>
        private bool GetMFTFile(int startIndex, ref byte[] dataBuffer, out object mftNode)
        {
            bool bStatus = false;
            mftNode = null;
            int initialMFTIndex = startIndex;
            int mftStartIndex = 0;
            bool isFileFound = false;
            bool isMFTFileFound = false;
            bool isDataFound = false;
            List<long> parentNumbers = null;
            int dataAttributeCounter = 0;

            //Check whether MFT file entry is FILE
            bStatus = this.IsMFTFileIdentifierFound(startIndex, ref dataBuffer) && initialMFTIndex + Common.MFTRecordSize <= dataBuffer.Length;
            // The record must start with the four signature bytes and fit wholly inside the
            // buffer; otherwise mftNode stays null and the result is false.
            if (bStatus)
            {
                // Update sequence fixup: the last two bytes of each 512-byte sector (0x1FE and
                // 0x3FE within the record) are replaced by the saved values stored after the
                // update sequence number, restoring the real data before attributes are read. The
                // check keeps the array reads inside the first sector.
                ushort updateSequenceOffset = BitConverter.ToUInt16(dataBuffer, initialMFTIndex + 0x04);
                if (updateSequenceOffset + 0x06 <= 0x1FE)
                {
                    dataBuffer[initialMFTIndex + 0x1FE] = dataBuffer[initialMFTIndex + updateSequenceOffset + 0x02];
                    dataBuffer[initialMFTIndex + 0x1FF] = dataBuffer[initialMFTIndex + updateSequenceOffset + 0x03];
                    dataBuffer[initialMFTIndex + 0x3FE] = dataBuffer[initialMFTIndex + updateSequenceOffset + 0x04];
                    dataBuffer[initialMFTIndex + 0x3FF] = dataBuffer[initialMFTIndex + updateSequenceOffset + 0x05];
                }

                // Offset 0x2C holds this record's own MFT number, which becomes the node number of
                // the file or folder.
                int mftNodeNumber = BitConverter.ToInt32(dataBuffer, initialMFTIndex + 0x2C);


                // Offset 0x14 (20) gives the first attribute's offset and 0x16 the record flags;
                // bit 0 marks a record in use and bit 1 a directory, decoded by
                // InitializeMFTObject.
                startIndex += 20;
                //Get Index of first attribute
                ushort indexOfFirstAttribute = BitConverter.ToUInt16(dataBuffer, startIndex);
                //Jump 2 bytes
                startIndex += 2;
                short mftFlag = BitConverter.ToInt16(dataBuffer, startIndex);
                // startIndex becomes an absolute buffer index, while mftStartIndex tracks the same
                // position relative to the record start, which ReadAttributeData needs to locate
                // resident data.
                startIndex = initialMFTIndex + indexOfFirstAttribute;
                //Add sub total 
                mftStartIndex = mftStartIndex + indexOfFirstAttribute;


                uint attributeIdentifier = 0;
                uint attributeSize = 0;
                bool isDirectory = false;
                int attributeStartIndex = 0;
                // Creates a SysFile or SysFolder from the flags; each attribute reader casts
                // mftNode to the type chosen here, according to isDirectory.
                bStatus = this.InitializeMFTObject(ref mftNode, mftFlag, ref isDirectory, mftNodeNumber);
                long parentMFTRecordNumber = -1;
                // Walks attributes while each reader succeeds, an 8-byte type and length header
                // still fits in the record, and no stop is requested; one failing attribute ends
                // the walk and leaves the result false.
                while (bStatus && startIndex + 8 <= initialMFTIndex + Common.MFTRecordSize && !this._isStopScan)
                {
                    attributeStartIndex = startIndex;

                    attributeIdentifier = BitConverter.ToUInt32(dataBuffer, startIndex);
                    startIndex += 4;
                    //Get attribute length
                    attributeSize = BitConverter.ToUInt32(dataBuffer, startIndex);
                    startIndex += 4;

                    //Attribute must have a header and lie within the record
                    if (attributeSize < 24 || attributeSize > initialMFTIndex + Common.MFTRecordSize - attributeStartIndex)
                    {
                        // A size below the 24-byte header, or one that runs past the record end,
                        // stops the walk with the status reached so far.
                        break;
                    }

                    // Type 0x10 holds the times and attribute flags, 0x30 a name and parent
                    // folder, and 0x80 the data size and location.
                    if (attributeIdentifier == 0x10)
                    {
                        //Read $STANDARD_INFORMATION
                        isFileFound = true;
                        bStatus = this.ReadAttributeStandardInformation(startIndex, ref dataBuffer, attributeStartIndex, ref mftNode, isDirectory);
                    }
                    else if (attributeIdentifier == 0x30)
                    {
                        //Read $FILE_NAME Attribute
                        isMFTFileFound = true;
                        // Each name attribute can point at a different parent folder when the
                        // entry is linked from more than one folder.
                        bStatus = this.ReadAttributeFileName(startIndex, ref dataBuffer, attributeStartIndex, ref mftNode, isDirectory, out parentMFTRecordNumber);
                        {
                            // The braces form a plain block, so the parent number is recorded
                            // whatever ReadAttributeFileName returned, including -1 when the
                            // attribute was not read. Example: a long name and a short name in the
                            // same folder both give parent 30, which is stored once.
                            if (parentNumbers == null)
                            {
                                parentNumbers = new List<long>();
                            }
                            if (!parentNumbers.Contains(parentMFTRecordNumber))
                            {
                                parentNumbers.Add(parentMFTRecordNumber);
                            }
                        }
                    }
                    else if (attributeIdentifier == 0x80)
                    {
                        // The counter lets ReadAttributeData tell the second data attribute apart
                        // from the first.
                        ++dataAttributeCounter;
                        //Read DATA Attribute
                        isDataFound = true;
                        bStatus = this.ReadAttributeData(mftStartIndex, startIndex, ref dataBuffer, attributeStartIndex, isDirectory, ref mftNode, dataAttributeCounter);
                    }
                    else if (!this.IsValidAttributeIdentifier(attributeIdentifier))
                    {
                        // Any type outside the known list, such as the end-of-attributes marker,
                        // ends the walk without changing the status.
                        break;
                    }
                    // Advances from the attribute's start by its full length, keeping the absolute
                    // and record-relative positions in step.
                    startIndex = attributeStartIndex;
                    startIndex += (int)attributeSize;
                    mftStartIndex += (int)attributeSize;
                }
                // An entry with only a short name takes it as its display name; an entry with no
                // name of either kind makes the record fail and is not reported.
                if (isDirectory)
                {
                    if (String.IsNullOrEmpty((mftNode as SysFolder).Name))
                    {
                        if (!String.IsNullOrEmpty((mftNode as SysFolder).ShortName))
                        {
                            (mftNode as SysFolder).Name = (mftNode as SysFolder).ShortName;
                        }
                        else
                        {
                            //Invalid handling
                            bStatus = false;
                        }
                    }
                }
                else
                {
                    if (String.IsNullOrEmpty((mftNode as SysFile).Name))
                    {
                        if (!String.IsNullOrEmpty((mftNode as SysFile).ShortName))
                        {
                            (mftNode as SysFile).Name = (mftNode as SysFile).ShortName;
                        }
                        else
                        {
                            //Invalid handling
                            bStatus = false;
                        }
                    }
                }
            }
            // A record in which none of the three attributes was read is rejected, even if its
            // walk ended cleanly.
            if (!isFileFound && !isMFTFileFound && !isDataFound)
            {
                bStatus = false;
            }

            // Runs whatever the status: with two or more distinct parents, the single node is
            // replaced by an ArrayList of clones, so callers must test for ArrayList before
            // casting.
            if (parentNumbers != null && parentNumbers.Count > 1)
            {
                mftNode = CreateMultipleCopiesOfCurrentMFTRecord(parentNumbers, mftNode);
            }

            return bStatus;
        }

        /// <summary>
        /// Raise MFT Node
        /// </summary>
        /// <param name="status">is mft node ready for raising Event</param>
        /// <param name="mftNode">File/folder information</param>
        private void RaiseMFTEntry(bool status, object mftNode)
        {
            // Entries that failed parsing are dropped here; IsMFTEntryShown returns true for every
            // node, so it filters nothing.
            if (status)
            {
                status = this.IsMFTEntryShown(mftNode);
            }
            if (status)
            {
                if (mftNode is SysFile)
                {
                    this.RaiseFileFoundEvent(mftNode as SysFile);
                }
                else if (mftNode is SysFolder)
                {
                    // Skips folders named "." (the name NTFS gives the root directory record),
                    // since CreateRootFolder has already registered node 5; the comparison ignores
                    // case.
                    if (String.Compare((mftNode as SysFolder).Name, ".", true) != 0)
                    {
                        this.RaiseFolderFoundEvent(mftNode as SysFolder);
                    }
                }
            }
        }

        /// <summary>
        /// Whether the given mft node is shown. Always true.
        /// </summary>
        /// <param name="mftNode">file/folder Node</param>
        /// <returns></returns>
        private bool IsMFTEntryShown(object mftNode)
        {
            return true;
        }

        /// <summary>
        /// Get the full path of given mftNode.
        /// </summary>
        /// <param name="mftNode">File/folder information</param>
        private bool ReadPath(object mftNode)
        {
            bool bStatus = false;
            if (mftNode is SysFolder)
            {
                SysFolder folder = mftNode as SysFolder;
                // A folder directly under the root, or the root itself, gets its path without any
                // lookup.
                if (folder.ParentFolderID == RootFolderNodeNumber)
                {
                    if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                    {
                        folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName;
                    }
                    else
                    {
                        // Children of the root use the literal "Root-Folder" segment here, while
                        // paths built by climbing use Common.RootFolderName.
                        folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + @"Root-Folder\" + folder.Name;
                    }
                }
                else
                {
                    bStatus = true;
                    string path = "";
                    // The climb starts at the parent folder when it is registered, otherwise at
                    // the orphan folder, whose own parent is the root. Example: a folder with
                    // parent -1 gets image, label, root name, orphan folder name, then its own
                    // name.
                    SysFolder previousFolder = this._allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (this._allFolders.ContainsKey(folder.ParentFolderID))
                    {
                        previousFolder = this._allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder;
                    }
                    // Climbs parent links, prefixing each ancestor's name, until node 5 is
                    // reached. Example: folder C under B (40), B under A (30), A under the root:
                    // the path grows to \B, then \A\B, and C gets image, label, root name, \A\B\C.
                    while (bStatus)
                    {
                        if (previousFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                        {
                            folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + path + @"\" + folder.Name;
                            break;
                        }
                        else
                        {
                            path = @"\" + previousFolder.Name + path;
                            // If an ancestor's parent is not registered, the climb stops and the
                            // path is built from that ancestor's stored FolderPath instead.
                            if (this._allFolders.ContainsKey(previousFolder.ParentFolderID))
                            {
                                previousFolder = this._allFolders[previousFolder.ParentFolderID][previousFolder.ParentFolderID] as SysFolder;
                            }
                            else
                            {
                                folder.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + previousFolder.FolderPath + @"\" + folder.Name;
                                break;
                            }
                        }
                    }
                    bStatus = true;
                }
            }
            else if (mftNode is SysFile)
            {
                SysFile sysFile = mftNode as SysFile;
                // A file whose parent is not registered takes its path under the orphan folder.
                SysFolder parentFolder = this._allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                if (this._allFolders.ContainsKey(sysFile.FileID.ParentFolderID.FolderNodeNumber))
                {
                    parentFolder = this._allFolders[sysFile.FileID.ParentFolderID.FolderNodeNumber][sysFile.FileID.ParentFolderID.FolderNodeNumber] as SysFolder;
                }

                // A file in the root, or in a folder directly under the root, is resolved without
                // climbing; for a file in the root the path is image, label, Root-Folder, then the
                // file name.
                if (parentFolder.ParentFolderID == RootFolderNodeNumber)
                {
                    if (parentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                    {
                        sysFile.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + @"Root-Folder\" + sysFile.Name;
                    }
                    else
                    {
                        sysFile.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + @"Root-Folder\" + parentFolder.Name + @"\" + sysFile.Name;
                    }
                }
                else
                {
                    bStatus = true;
                    string path = "";
                    // Deeper files climb from the parent folder's parent, then append the parent's
                    // name and the file name. Example: a.txt in B (40), B under A (30), A under
                    // the root gives image, label, root name, \A\B\a.txt.
                    SysFolder previousFolder = this._allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (this._allFolders.ContainsKey(parentFolder.ParentFolderID))
                    {
                        previousFolder = this._allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                    }
                    while (bStatus)
                    {
                        if (previousFolder.FolderID.FolderNodeNumber == RootFolderNodeNumber)
                        {
                            sysFile.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + path + @"\" + parentFolder.Name + @"\" + sysFile.Name;
                            break;
                        }
                        else
                        {
                            path = @"\" + previousFolder.Name + path;
                            if (this._allFolders.ContainsKey(previousFolder.ParentFolderID))
                            {
                                previousFolder = this._allFolders[previousFolder.ParentFolderID][previousFolder.ParentFolderID] as SysFolder;
                            }
                            else
                            {
                                sysFile.FolderPath = @"\" + Path.GetFileName(_vhdReaderInstance.FilePath) + @"\" + this._currentPartitionInfo.PartitionLabel + @"\" + previousFolder.FolderPath + @"\" + sysFile.Name;
                                break;
                            }
                        }
                    }
                    bStatus = true;
                }
                // Every call appends the computed FolderPath, which ends with the file name, to
                // the file's FilePath list.
                if (sysFile.FilePath == null)
                {
                    sysFile.FilePath = new List<string>();
                }

                sysFile.FilePath.Add(sysFile.FolderPath);
            }
           
            // True only for entries that needed a climb; direct children of the root return false,
            // and AddFile and AddFolder ignore the value.
            return bStatus;
        }

        /// <summary>
        /// Raise file found event.
        /// </summary>
        /// <param name="file">File node.</param>
        private void RaiseFileFoundEvent(SysFile file)
        {
            if (file != null)
            {
                if (_allFiles == null)
                {
                    _allFiles = new HashSet<long>();
                }
                // A number already seen gets one synthetic replacement before placement is tried.
                if (_allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _mftNodeNumber++;
                }
                // A file is placed now only if its parent is the root or is already registered;
                // files found before their folder wait in the pending map.
                if (file.FileID.ParentFolderID.FolderNodeNumber == RootFolderNodeNumber || _allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    if (!_allFiles.Contains(file.FileID.FileNodeNumber))
                    {
                        // AddFile also builds the path; the event then hands the placed file to
                        // subscribers.
                        AddFile(file, ref this._allFiles);
                        if (this.eFileFoundEvent != null)
                        {
                            this.eFileFoundEvent(file);
                        }
                        return;
                    }
                }
                // Pending files are keyed by node number and the first one kept wins;
                // ProcessPendingMFTFileEntries places them after the MFT walk.
                if (this._allPendingFiles == null)
                {
                    this._allPendingFiles = new Dictionary<long, SysFile>();
                }
                if (!this._allPendingFiles.ContainsKey(file.FileID.FileNodeNumber))
                {
                    this._allPendingFiles.Add(file.FileID.FileNodeNumber, file);
                }

                // A number still present in _allFiles is also recorded as a duplicate;
                // Dictionary.Add throws if the same number is recorded there twice.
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

        /// <summary>
        /// Raise folder found event.
        /// </summary>
        /// <param name="folder">Folder</param>
        private void RaiseFolderFoundEvent(SysFolder folder)
        {
            if (folder != null)
            {
                if (_allFolders == null)
                {
                    _allFolders = new Dictionary<long, Dictionary<long, object>>();
                }
                // A folder number already registered is replaced once with the next synthetic
                // number.
                if (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    folder.FolderID.FolderNodeNumber = _mftNodeNumber++;
                }

                // Placed now when it is the root, sits directly under the root, or its parent is
                // registered; this is why the root must be raised first and why the orphan folder,
                // whose parent is 5, is accepted immediately.
                if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumber || folder.ParentFolderID == RootFolderNodeNumber || _allFolders.ContainsKey(folder.ParentFolderID))
                {
                    if (!_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        AddFolder(folder, ref this._allFolders);
                        if (this.eFolderFoundEvent != null)
                        {
                            this.eFolderFoundEvent(folder);
                        }
                        return;
                    }
                }
                // Otherwise it waits; ProcessPendingMFTFolderEntries places pending folders,
                // parents before children, once the MFT walk is done.
                if (this._allPendingFolders == null)
                {
                    this._allPendingFolders = new Dictionary<long, SysFolder>();
                }
                if (!this._allPendingFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    this._allPendingFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                }
                // A number still registered after the single renumbering is also kept among the
                // duplicate folders.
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

        /// <summary>
        /// Create multiple copies of current mft record
        /// </summary>
        /// <param name="parentRecordNumbersToCurrentMFTRecord">List of parent mft record for current mft record</param>
        /// <param name="mftNode">File-System node</param>
        /// <returns></returns>
        private object CreateMultipleCopiesOfCurrentMFTRecord(List<long> parentRecordNumbersToCurrentMFTRecord, object mftNode)
        {
            // Each clone differs only in its parent: files get it in
            // FileID.ParentFolderID.FolderNodeNumber, folders in ParentFolderID. Example: parents
            // 30 and 41 give two clones, one set to 30 and one to 41, both keeping the record's
            // node number.
            ArrayList mftNodes = new ArrayList();
            for (int i = 0; i < parentRecordNumbersToCurrentMFTRecord.Count; i++)
            {
                if (mftNode is SysFile)
                {
                    SysFile node = mftNode as SysFile;
                    SysFile temp = node.Clone() as SysFile;
                    temp.FileID.ParentFolderID.FolderNodeNumber = parentRecordNumbersToCurrentMFTRecord[i];
                    mftNodes.Add(temp);
                }
                else if (mftNode is SysFolder)
                {
                    SysFolder node = mftNode as SysFolder;
                    SysFolder temp = node.Clone() as SysFolder;
                    temp.ParentFolderID = parentRecordNumbersToCurrentMFTRecord[i];
                    mftNodes.Add(temp);
                }
            }
            return mftNodes;
        }

        /// <summary>
        /// Check whether the given Attribute Identifier is valid or not.
        /// </summary>
        /// <param name="attributeIdentifier">Attribute Identifier</param>
        /// <returns></returns>
        private bool IsValidAttributeIdentifier(uint attributeIdentifier)
        {
            bool result = false;
            // True only for the sixteen listed attribute types; GetMFTFile stops walking a record
            // at any other value.
            if (attributeIdentifier == 0xB0 || //$BITMAP
                attributeIdentifier == 0x80 || //$DATA
                attributeIdentifier == 0xE0 || //$EA
                attributeIdentifier == 0xD0 || //$EA_INFO
                attributeIdentifier == 0x30 || //$FILE_NAME
                attributeIdentifier == 0xA0 || //$INDEX_ALLOCATION
                attributeIdentifier == 0x90 || //$INDEX_ROOT
                attributeIdentifier == 0x100 || //$LOGGED_UTILITY_STREAM
                attributeIdentifier == 0x40 || //$OBJECT_ID
                attributeIdentifier == 0xF0 || //$PROPERTY_SET
                attributeIdentifier == 0xC0 || //$REPARSE_POINT
                attributeIdentifier == 0x50 || //$SECURITY_DESCRIPTOR
                attributeIdentifier == 0x10 || //$STANDARD_INFORMATION
                attributeIdentifier == 0x70 || //$VOLUME_INFORMATION
                attributeIdentifier == 0x60 || //$VOLUME_NAME
                attributeIdentifier == 0x20)    //$ATTRIBUTE_LIST
            {
                result = true;
                return result;
            }

            return result;
        }

        /// <summary>
        /// Initialize MFT file/folder object.
        /// </summary>
        /// <param name="mftNode">MFT Node</param>
        /// <param name="mftRecordFlag">MFT record flag.</param>
        /// <param name="isDirectory">Whether it is folder or not.</param>
        /// <param name="mftRecordNumber">Current MFT record number.</param>
        /// <returns>True, if successfully initialized. Else, false.</returns>
        private bool InitializeMFTObject(ref object mftNode, Int16 mftRecordFlag, ref bool isDirectory, Int32 mftRecordNumber)
        {
            bool bStatus = true;
            //0x0000 - Deleted file.

            //0x0001 - Allocated file.

            //0x0002 - Deleted directory.

            //0x0003 - Allocated directory.

            bool isAllocatedFile = (mftRecordFlag & 0x0001) == 0x0001;
            // Bit 1 selects a folder and bit 0 allocation. Example: flags 0x0003 give an allocated
            // folder with Deleted false; 0x0000 gives a file with Deleted true.
            if (0x0002 == (mftRecordFlag & 0x0002))
            {
                isDirectory = true;
                // The parent starts at -1, the orphan folder, until ReadAttributeFileName sets the
                // real one.
                mftNode = new SysFolder();
                (mftNode as SysFolder).FolderID = new FolderID(this._currentPartitionInfo.PartitionID.ReaderId, this._currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), mftRecordNumber.ToString());
                (mftNode as SysFolder).FolderID.FolderNodeNumber = mftRecordNumber;
                (mftNode as SysFolder).ParentFolderID = OrphanFolderNodeNumber;
                (mftNode as SysFolder).Deleted = !isAllocatedFile;
            }
            else
            {
                isDirectory = false;
                // The file's parent FolderID is built with this record's number as its text ID,
                // and its node number is then set to -1.
                mftNode = new SysFile();
                (mftNode as SysFile).FileID = new FileID();
                (mftNode as SysFile).FileID.ParentFolderID = new FolderID(this._currentPartitionInfo.PartitionID.ReaderId, this._currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), mftRecordNumber.ToString());
                (mftNode as SysFile).FileID.FileNodeNumber = mftRecordNumber;
                (mftNode as SysFile).FileID.ParentFolderID.FolderNodeNumber = OrphanFolderNodeNumber;
                (mftNode as SysFile).Deleted = !isAllocatedFile;
            }
            return bStatus;
        }

        /// <summary>
        /// Read Attribute File Name.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <param name="dataBuffer">Data buffer.</param>
        /// <param name="attributeStartIndex">Current attribute start index.</param>
        /// <param name="mftNode">Mft node.</param>
        /// <param name="isDirectory">Whether it is directory or not.</param>
        /// <returns>True, if successfully read. Else, false.</returns>
        private bool ReadAttributeFileName(int startIndex, ref byte[] dataBuffer, int attributeStartIndex, ref object mftNode, bool isDirectory, out long parentMFTRecordNumber)
        {
            bool bStatus = false;
            parentMFTRecordNumber = -1;
            //0 value means attribute is resident
            //1 value means attribute is non-resident
            if (0 == dataBuffer[startIndex])
            {
                // Only resident name attributes are read, since startIndex pointed at the
                // non-resident flag at +8; offset +20 of the header holds the content offset.
                startIndex = attributeStartIndex + 20;
                UInt16 attributeStartOffset = BitConverter.ToUInt16(dataBuffer, startIndex);
                // The name begins at content offset 66, so at least that much content must be in
                // the buffer before the fixed fields are read.
                if (attributeStartIndex + 28 > dataBuffer.Length || attributeStartIndex + attributeStartOffset + 66 > dataBuffer.Length)
                {
                    return bStatus;
                }
                // The parent reference is read at +24 of the header, where content starts for an
                // unnamed resident attribute; only its low 4 bytes become the parent node number.
                // Example: low bytes 05 00 00 00 put the entry directly under the root.
                startIndex += 4;
                //6 Bytes : MFT Record Number
                //2 Bytes : MFT Record Sequence Number
                parentMFTRecordNumber = BitConverter.ToUInt32(dataBuffer, startIndex);
                // Content +56 holds the name attribute's 4-byte flags; bit 0x10000000 is taken as
                // the directory bit.
                startIndex = attributeStartIndex + attributeStartOffset;
                //Add 56 bytes to get fileAttribute(DOS fileAttribute)
                startIndex += 56;
                uint dosAttribute = BitConverter.ToUInt32(dataBuffer, startIndex);
                bool isFileNameDirectory = (dosAttribute & 0x10000000) == 0x10000000;
                // A name attribute whose directory bit disagrees with the record header fails,
                // which makes GetMFTFile reject the whole record.
                if (isFileNameDirectory != isDirectory)
                {
                    //Directory flag not matching with MFT record header flag: the record is not read
                    bStatus = false;
                    return bStatus;
                }

                //Add subtotal 
                startIndex = attributeStartIndex + attributeStartOffset + 64;
                // Content +64 is the name length in UTF-16 characters and +65 the namespace; the
                // name itself starts at +66.
                int contentLength = dataBuffer[startIndex];
                //Jump two bytes
                startIndex += 2;

                bool isShortName = false;
                // Namespace 2 marks a short name, kept apart so GetMFTFile can fall back to it
                // when no long name is present.
                if (dataBuffer[attributeStartIndex + attributeStartOffset + 65] == 0x02)
                {
                    isShortName = true;
                }
                else
                {
                    isShortName = false;
                }
                // Example: a length of 5 reads 10 bytes and decodes a.txt; a name that would run
                // past the buffer fails the attribute.
                if (startIndex + contentLength * 2 > dataBuffer.Length)
                {
                    return bStatus;
                }
                string fileName = Encoding.Unicode.GetString(dataBuffer, startIndex, contentLength * 2);
                // Only a zero length gives an empty string; such entries are named NoName1,
                // NoName2 and so on from a static counter shared by all readers.
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = NoName + (++NoNameFileNameIter).ToString();
                }
                // Each name attribute overwrites the parent, so with several name attributes the
                // last one read sets it; GetMFTFile keeps the full list for cloning.
                if (isDirectory)
                {
                    (mftNode as SysFolder).ParentFolderID = parentMFTRecordNumber;
                    if (isShortName)
                    {
                        (mftNode as SysFolder).ShortName = fileName;
                    }
                    else
                    {
                        (mftNode as SysFolder).Name = fileName;
                    }
                }
                else if (!isDirectory)
                {
                    (mftNode as SysFile).FileID.ParentFolderID.FolderNodeNumber = parentMFTRecordNumber;
                    if (isShortName)
                    {
                        (mftNode as SysFile).ShortName = fileName;
                    }
                    else
                    {
                        (mftNode as SysFile).Name = fileName;
                    }
                }

                bStatus = true;
            }


            return bStatus;
        }

        /// <summary>
        /// Read attribute standard information.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <param name="dataBuffer">Data buffer.</param>
        /// <param name="attributeStartIndex">Current attribute start index.</param>
        /// <param name="mftNode">MFT Node</param>
        /// <param name="isDirectory">Whether it is directory or not.</param>
        /// <returns>True, if successfully read. Else, false.</returns>
        private bool ReadAttributeStandardInformation(int startIndex, ref byte[] dataBuffer, int attributeStartIndex, ref object mftNode, bool isDirectory)
        {
            bool bStatus = false;
            int fileAttribute = 0x80;
            // Resident only, and the buffer must hold the 24-byte header plus the first 36 content
            // bytes that are read (24 + 36 = 60).
            if (0 == dataBuffer[startIndex] && attributeStartIndex + 60 <= dataBuffer.Length)
            {
                // Content starts at +24: creation at +0, modification at +8, record change at +16
                // (skipped), last access at +24 and 4-byte attribute flags at +32, with times as
                // Windows FILETIME values.
                startIndex = attributeStartIndex + 24;
                long creationTime = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;
                //Get NTFS content modified Time
                long modifiedTime = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;

                //Skip NTFS MFT record changed Time
                startIndex += 8;

                //Get NTFS content Last access Time
                long lastAccessTime = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;

                //Get NTFS content File Attribute
                fileAttribute = BitConverter.ToInt32(dataBuffer, startIndex);
                // FromFileTime converts counts of 100-nanosecond intervals since 1601 into local
                // time.
                DateTime Created = DateTime.FromFileTime(creationTime);
                DateTime Modified = DateTime.FromFileTime(modifiedTime);
                DateTime LastAccess = DateTime.FromFileTime(lastAccessTime);

                if (!isDirectory)
                {
                    (mftNode as SysFile).Modified = Modified;
                    (mftNode as SysFile).LastAccess = LastAccess;
                    (mftNode as SysFile).Created = Created;
                    (mftNode as SysFile).Attributes = fileAttribute;
                }
                else if (isDirectory)
                {
                    (mftNode as SysFolder).Modified = Modified;
                    (mftNode as SysFolder).LastAccess = LastAccess;
                    (mftNode as SysFolder).Created = Created;
                    (mftNode as SysFolder).Attributes = fileAttribute;
                }
                bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// Read attribute data.
        /// </summary>
        /// <param name="currentMFTIndex"></param>
        /// <param name="startIndex">Start index.</param>
        /// <param name="dataBuffer">Data buffer.</param>
        /// <param name="attributeStartIndex">Attribute start index.</param>
        /// <param name="isDirectory">Whether it is directory or not.</param>
        /// <param name="mftNode">MFT node</param>
        /// <param name="dataAttributeCounter"></param>
        /// <returns>True, if successfully read. Else, false.</returns>
        private bool ReadAttributeData(int currentMFTIndex, int startIndex, ref byte[] dataBuffer, int attributeStartIndex, bool isDirectory, ref object mftNode, int dataAttributeCounter)
        {
            bool bStatus = true;
            bool isDataResident = false;
            // The byte at +8 of the attribute header is 0 when the data lives inside the record
            // itself.
            if (0 == dataBuffer[startIndex])
            {
                isDataResident = true;
            }
            else
            {
                isDataResident = false;
            }

            // Reads the 16-bit header field at +14, which NTFS uses as the attribute's instance
            // number.
            Int16 dataRunNFlag = BitConverter.ToInt16(dataBuffer, attributeStartIndex + 14);

            // A resident second data attribute whose +14 field equals 3 is skipped, leaving the
            // values from the first data attribute in place.
            if (dataAttributeCounter == 2 && dataRunNFlag == 3)
            {
                if (isDataResident)
                {
                    return true;
                }
            }


            // Folders get no size or run data here; only files are updated. For resident file
            // data, ActualSize is the content length at +16, SizeOnDisk is the record size, and
            // VMReaderStream is the content offset at +20 plus currentMFTIndex. Example: a data
            // attribute at record offset 256 with content offset 24 gives 280.
            if (!isDataResident && !isDirectory)
            {
                // The non-resident header is read up to +64, so a shorter buffer fails the
                // attribute and stops the record's walk.
                if (attributeStartIndex + 64 > dataBuffer.Length)
                {
                    return false;
                }
                // +40 holds the allocated size, +48 the real size and +56 the initialized size;
                // the real size becomes ActualSize, which ReadMasterFileTable uses to stop the MFT
                // walk.
                startIndex = attributeStartIndex + 40;
                long sizeOnDisk = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;
                long actualSize = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;
                ulong nextCounterValue = BitConverter.ToUInt64(dataBuffer, startIndex);
                startIndex = attributeStartIndex + 4;
                // +4 gives the attribute length (its low 16 bits) and +32 the offset of the run
                // list, so runs are decoded from the run-list start up to the attribute end.
                int lengthOfAttribute = BitConverter.ToInt16(dataBuffer, startIndex);
                startIndex = attributeStartIndex + 32;
                short dataRunOffset = BitConverter.ToInt16(dataBuffer, startIndex);
                int dataRunStartOffsetInMFTFileRecord = attributeStartIndex + dataRunOffset;
                List<DataRunAttribute> dataRun = null;

                // When no runs decode, VMReaderStream is left as it was, but the residency flag
                // and both sizes are still set.
                if (this.ReadDataRun(dataBuffer, attributeStartIndex + lengthOfAttribute, dataRunStartOffsetInMFTFileRecord, out dataRun))
                {
                    if (dataRun != null && dataRun.Count > 0 && !isDirectory)
                    {
                        (mftNode as SysFile).VMReaderStream = dataRun;
                    }
                    
                }

                (mftNode as SysFile).IsDataResident = isDataResident;
                (mftNode as SysFile).ActualSize = actualSize;
                (mftNode as SysFile).SizeOnDisk = sizeOnDisk;
            }
            else if (!isDirectory)
            {
                (mftNode as SysFile).IsDataResident = isDataResident;
                (mftNode as SysFile).ActualSize = BitConverter.ToUInt32(dataBuffer, attributeStartIndex + 16);
                (mftNode as SysFile).SizeOnDisk = Common.MFTRecordSize;
                (mftNode as SysFile).VMReaderStream = BitConverter.ToUInt32(dataBuffer, attributeStartIndex + 20) + currentMFTIndex;
            }

            return bStatus;
        }

        /// <summary>
        /// Read data run information.
        /// </summary>
        /// <param name="dataBuffer">Data byte array buffer.</param>
        /// <param name="attributeLength">Current attribute length.</param>
        /// <param name="dataRunStartOffsetInMFTFileRecord">Data run start offset in MFT file record.</param>
        /// <param name="dataRuns">Data run list.</param>
        /// <returns>True, if successfully read. Else, False.</returns>
        private bool ReadDataRun(byte[] dataBuffer, int attributeLength, int dataRunStartOffsetInMFTFileRecord,
            out List<DataRunAttribute> dataRuns)
        {
            bool bStatus = false;
            dataRuns = null;
            // Each run starts with a header byte; decoding ends at a zero header, the attribute
            // end or the buffer end.
            while (dataRunStartOffsetInMFTFileRecord >= 0 && dataRunStartOffsetInMFTFileRecord < attributeLength && dataRunStartOffsetInMFTFileRecord < dataBuffer.Length)
            {
                byte runCheckSet = dataBuffer[dataRunStartOffsetInMFTFileRecord];
                dataRunStartOffsetInMFTFileRecord++;

                if (runCheckSet == 0)
                {
                    break;
                }

                // Low nibble: number of bytes in the run length; high nibble: number of bytes in
                // the cluster offset. Example: header 0x31 followed by 20 00 10 00 gives a run of
                // 32 clusters at cluster 0x001000 (4096).
                byte runClusterAddressLength = (byte)(runCheckSet & 0x0F);
                byte runClusterOffsetAddressLength = (byte)((runCheckSet & 0xF0) >> 0x04);

                // Counts above 8 cannot fit a long, and both fields must lie inside the buffer;
                // either failure ends decoding with the runs gathered so far.
                if (runClusterAddressLength > 8 || runClusterOffsetAddressLength > 8 ||
                    dataRunStartOffsetInMFTFileRecord + runClusterAddressLength + runClusterOffsetAddressLength > dataBuffer.Length)
                {
                    break;
                }

                DataRunAttribute currentDataRunAttribute = new DataRunAttribute();
                if (runClusterAddressLength > 0)
                {
                    // The little-endian bytes are copied into a zeroed 8-byte array, so the value
                    // is read unsigned. With 4096-byte clusters, 32 clusters give a ClusterLength
                    // of 131072 bytes.
                    byte[] data = new byte[8];
                    Array.Copy(dataBuffer, dataRunStartOffsetInMFTFileRecord, data, 0, runClusterAddressLength);
                    currentDataRunAttribute.LogicalClusterLength = BitConverter.ToInt64(data, 0);
                    currentDataRunAttribute.ClusterLength = currentDataRunAttribute.LogicalClusterLength * this._currentPartitionInfo.BytesPerCluster;
                }
                dataRunStartOffsetInMFTFileRecord += runClusterAddressLength;
                if (runClusterOffsetAddressLength > 0)
                {
                    byte[] data = new byte[8];
                    Array.Copy(dataBuffer, dataRunStartOffsetInMFTFileRecord, data, 0, runClusterOffsetAddressLength);

                    // VCNOffset is a disk byte offset: cluster number times cluster size plus the
                    // partition offset. Example: cluster 4096 with 4096-byte clusters and
                    // partition offset 1048576 gives 17825792.
                    currentDataRunAttribute.LogicalVCNOffsetInCluster = BitConverter.ToInt64(data, 0);
                    currentDataRunAttribute.VCNOffset = (currentDataRunAttribute.LogicalVCNOffsetInCluster * this._currentPartitionInfo.BytesPerCluster) + this._currentPartitionInfo.Offset;
                    //IsNegative
                    if (dataBuffer[dataRunStartOffsetInMFTFileRecord + runClusterOffsetAddressLength - 1] > 0x7F)
                    {
                        // A set top bit in the last, most significant offset byte marks a backward
                        // move; DoTwosComplement turns the zero-extended bytes into a distance.
                        // Example: a single offset byte 0xF0, which is -16, yields 16.
                        currentDataRunAttribute.OffsetRealtiveToPreviousOperation = DataRunAttribute.Operation.relativeMinus;
                        currentDataRunAttribute.LogicalVCNOffsetInCluster = this.DoTwosComplement(currentDataRunAttribute.LogicalVCNOffsetInCluster);
                        currentDataRunAttribute.VCNOffset = (currentDataRunAttribute.LogicalVCNOffsetInCluster * this._currentPartitionInfo.BytesPerCluster) + this._currentPartitionInfo.Offset;
                    }
                    else
                    {
                        currentDataRunAttribute.OffsetRealtiveToPreviousOperation = DataRunAttribute.Operation.realtiveAdd;
                    }

                    //Offset is relative to the previous data run
                    if (dataRuns != null && dataRuns.Count > 0)
                    {
                        // Every run after the first is relative to the previous run's cluster.
                        // Example: previous cluster 4096 with a forward offset of 256 gives 4352,
                        // and with a backward offset of 16 gives 4080; VCNOffset is then
                        // recomputed from that cluster number.
                        if (currentDataRunAttribute.OffsetRealtiveToPreviousOperation == DataRunAttribute.Operation.realtiveAdd)
                        {
                            currentDataRunAttribute.VCNOffset += dataRuns[dataRuns.Count - 1].VCNOffset;
                            currentDataRunAttribute.LogicalVCNOffsetInCluster += dataRuns[dataRuns.Count - 1].LogicalVCNOffsetInCluster;
                            currentDataRunAttribute.VCNOffset = (currentDataRunAttribute.LogicalVCNOffsetInCluster * this._currentPartitionInfo.BytesPerCluster) + this._currentPartitionInfo.Offset;
                        }
                        else if (currentDataRunAttribute.OffsetRealtiveToPreviousOperation == DataRunAttribute.Operation.relativeMinus)
                        {
                            currentDataRunAttribute.VCNOffset = dataRuns[dataRuns.Count - 1].VCNOffset - currentDataRunAttribute.VCNOffset;
                            currentDataRunAttribute.LogicalVCNOffsetInCluster = dataRuns[dataRuns.Count - 1].LogicalVCNOffsetInCluster - currentDataRunAttribute.LogicalVCNOffsetInCluster;
                            currentDataRunAttribute.VCNOffset = (currentDataRunAttribute.LogicalVCNOffsetInCluster * this._currentPartitionInfo.BytesPerCluster) + this._currentPartitionInfo.Offset;
                            // A run whose computed disk offset is negative throws instead of being
                            // added.
                            if (currentDataRunAttribute.VCNOffset < 0)
                            {
                                throw new NotImplementedException("Unknown Sceneriofound i.e current Data Run negative offset");
                            }
                        }
                    }

                }

                dataRunStartOffsetInMFTFileRecord += runClusterOffsetAddressLength;
                if (dataRuns == null)
                {
                    dataRuns = new List<DataRunAttribute>();
                }

                // Runs without offset bytes (sparse runs) have no disk location and are not added;
                // each added run is first split into image-file pieces by ReadVHDDataRun.
                if (runClusterOffsetAddressLength > 0)
                {
                    this.ReadVHDDataRun(ref currentDataRunAttribute);
                    dataRuns.Add(currentDataRunAttribute);
                }
            }
            // True only when at least one run was added to the list.
            if (dataRuns != null && dataRuns.Count > 0)
            {
                bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// Read VHD Data run.
        /// </summary>
        /// <param name="currentDataRunAttribute">Current data run attribute.</param>
        /// <returns>True, if successfully read. Else, false.</returns>
        private bool ReadVHDDataRun(ref DataRunAttribute currentDataRunAttribute)
        {
            bool bStatus = false;
            if (this._vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Dynamic)
            {
                // For a dynamic image, the run's disk range is cut at block boundaries, and each
                // piece records where that part lives in the image file.
                long readOffset = currentDataRunAttribute.VCNOffset;
                int blockAllocationTableIndex = this._vhdReaderInstance.GetBATIndex(currentDataRunAttribute.VCNOffset);
                // The position within the block is the disk offset modulo BlockSize.
                int readOffsetWithInBlock = (int)(currentDataRunAttribute.VCNOffset % this._vhdReaderInstance.BlockSize);

                // Only block indexes inside the BAT are mapped; otherwise no pieces are recorded
                // and the result is false.
                if (blockAllocationTableIndex >= 0 && blockAllocationTableIndex < this._vhdReaderInstance.BlockAllocationTable.Length)
                {
                    bStatus = true;

                    // Image offset of a piece: BAT entry times SectorSize, plus Footer.DataOffset,
                    // plus the position within the block; an unallocated BAT entry makes the
                    // piece's offset -1.
                    ulong blockOffset = (ulong)this._vhdReaderInstance.BlockAllocationTable[blockAllocationTableIndex] * VHDReader.SectorSize;

                    long currentOffset = (long)blockOffset + this._vhdReaderInstance.Footer.Value.DataOffset;
                    currentOffset = currentOffset + readOffsetWithInBlock;
                    if (this._vhdReaderInstance.BlockAllocationTable[blockAllocationTableIndex] == VHDReader.UnallocatedBlock)
                        currentOffset = -1;

                    long readLength = 0;
                    int vhdDataRunSize = 0;
                    // Each pass takes the rest of the current block, then moves to the next block
                    // until the pieces cover ClusterLength. Example: BlockSize 2097152 and a run
                    // at disk offset 2000000 with ClusterLength 131072 give a first piece of 97152
                    // bytes and a second of 2097152, whose excess of 2063232 is removed below,
                    // leaving 33920.
                    do
                    {
                        //Get cluster size
                        vhdDataRunSize = (int)this._vhdReaderInstance.BlockSize - readOffsetWithInBlock;

                        if (currentDataRunAttribute.VHDDataRuns == null)
                        {
                            currentDataRunAttribute.VHDDataRuns = new List<DataRunAttribute>();
                        }

                        DataRunAttribute dRAttribute = new DataRunAttribute();
                        dRAttribute.VCNOffset = currentOffset;
                        dRAttribute.ClusterLength = vhdDataRunSize;
                        currentDataRunAttribute.VHDDataRuns.Add(dRAttribute);

                        // readLength sums the piece lengths, and the loop ends as soon as they
                        // reach the run's ClusterLength.
                        readLength += vhdDataRunSize;
                        if (readLength >= currentDataRunAttribute.ClusterLength)
                        {
                            break;
                        }

                        // The next piece starts where this one ends on the disk side, which is the
                        // start of the following block.
                        readOffset += dRAttribute.ClusterLength;
                        blockAllocationTableIndex = this._vhdReaderInstance.GetBATIndex(readOffset);
                        // A block index outside the BAT ends the loop early, with fewer bytes
                        // covered than the run holds.
                        if (blockAllocationTableIndex < 0 || blockAllocationTableIndex >= this._vhdReaderInstance.BlockAllocationTable.Length)
                        {
                            break;
                        }
                        readOffsetWithInBlock = (int)(readOffset % this._vhdReaderInstance.BlockSize);

                        blockOffset = (ulong)this._vhdReaderInstance.BlockAllocationTable[blockAllocationTableIndex] * VHDReader.SectorSize;

                        currentOffset = (long)blockOffset + this._vhdReaderInstance.Footer.Value.DataOffset;
                        currentOffset = currentOffset + readOffsetWithInBlock;
                        if (this._vhdReaderInstance.BlockAllocationTable[blockAllocationTableIndex] == VHDReader.UnallocatedBlock)
                            currentOffset = -1;
                    }
                    while (readLength < currentDataRunAttribute.ClusterLength);

                    // The last piece usually runs past the end of the run, so the excess is
                    // subtracted from its ClusterLength and the pieces sum to the run length.
                    if (readLength > currentDataRunAttribute.ClusterLength)
                    {
                        long excess = readLength - currentDataRunAttribute.ClusterLength;
                        if (excess > 0)
                        {
                            if (currentDataRunAttribute.VHDDataRuns != null && currentDataRunAttribute.VHDDataRuns.Count > 0)
                            {
                                DataRunAttribute tempAttribute = currentDataRunAttribute.VHDDataRuns[currentDataRunAttribute.VHDDataRuns.Count - 1];
                                tempAttribute.ClusterLength -= excess;
                            }
                        }
                    }
                }
            }
            else if (this._vhdReaderInstance.CurrentVHDType == VHDTypeEnum.Fixed)
            {
                // A fixed image needs no block mapping: the run itself becomes its single piece.
                if (currentDataRunAttribute.VHDDataRuns == null)
                {
                    currentDataRunAttribute.VHDDataRuns = new List<DataRunAttribute>();
                }
                currentDataRunAttribute.VHDDataRuns.Add(currentDataRunAttribute);
                bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// Do twos complement of given input.
        /// </summary>
        /// <param name="offset">Input offset</param>
        private long DoTwosComplement(long offset)
        {
            // Negates the zero-extended value, then clears the all-ones nibbles of sign extension
            // from the top byte downward, stopping at the first byte whose low nibble is not F.
            // Example: 0xF0 negates to 0xFFFFFFFFFFFFFF10; the upper seven bytes are cleared and
            // the low byte 0x10 stops the loop, giving 16.
            long input = ~offset + 1;
            byte[] buffer = BitConverter.GetBytes(input);
            for (int i = buffer.Length - 1; i >= 0; i--)
            {
                if ((buffer[i] & 0xF0) == 0xF0)
                {
                    buffer[i] = (byte)(buffer[i] & 0xF);
                }

                if ((buffer[i] & 0xF) != 0xF)
                {
                    break;
                }
                else
                {
                    buffer[i] = (byte)(buffer[i] & 0xF0);
                }
            }
            input = BitConverter.ToInt64(buffer, 0);
            return input;
        }

        /// <summary>
        /// Check whether MFT file identifier is found or not.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <returns>True, if found. Else, false.</returns>
        private bool IsMFTFileIdentifierFound(int startIndex, ref byte[] dataBuffer)
        {
            bool bStatus = false;
            // Checks the bounds first, then the four signature bytes at the start of an MFT
            // record.
            if (dataBuffer != null && startIndex >= 0 && dataBuffer.Length >= startIndex + 4 && dataBuffer[startIndex] == 0x46 &&
                                dataBuffer[startIndex + 1] == 0x49 &&
                                dataBuffer[startIndex + 2] == 0x4C &&
                                dataBuffer[startIndex + 3] == 0x45)
            {
                bStatus = true;
            }

            return bStatus;
        }

        /// <summary>
        /// Process pending mft folder entries.
        /// </summary>
        /// <param name="currentFolder"></param>
        private bool ProcessPendingMFTFolderEntries(SysFolder currentFolder)
        {
            bool result = true;
            int folderIndex = 0, percent = 0, initialCount = 0;
            //Folders whose pending parent was followed from the current folder, so a loop of parents ends
            HashSet<long> followedFolders = new HashSet<long>();
            if (this._allPendingFolders != null)
            {
                initialCount = this._allPendingFolders.Count;
            }
            // Reports 50 percent at the start, and only when folders are pending.
            if (this._allPendingFolders != null && this._allPendingFolders.Count > 0)
            {
                //Before-Folder Percentage is 50
                this._vhdReaderInstance.RaisePercentageEvent(50);
            }
            while (this._allPendingFolders != null && this._allPendingFolders.Count > 0)
            {
                if (this._isStopScan)
                {
                    break;
                }

                // Progress covers 50 to 75. Example: 200 pending folders at iteration 100 give 50
                // + (10000 / 200) / 4.0 = 62.5, sent as 62; iterations spent climbing also count,
                // and nothing is sent once the count passes the initial total.
                folderIndex++;
                if (folderIndex <= initialCount)
                {
                    percent = 50 + (int)(folderIndex * 100 / initialCount / 4.0);
                    this._vhdReaderInstance.RaisePercentageEvent(percent);
                }
                if (currentFolder == null)
                {
                    // A fresh folder is taken from the last key and removed from the pending map;
                    // the followed set is cleared so each climb starts anew.
                    long key = this._allPendingFolders.Keys.ElementAt(this._allPendingFolders.Keys.Count - 1);
                    currentFolder = this._allPendingFolders[key];
                    result = this._allPendingFolders.Remove(currentFolder.FolderID.FolderNodeNumber);
                    followedFolders.Clear();
                }

                try
                {
                    if (currentFolder != null)
                    {
                        // If the parent is still pending, the current folder goes back to the
                        // pending map and the parent is handled first; continue skips the reset at
                        // the loop end. The followed set ends loops: with A under B and B under A,
                        // the climb returns to A, which is then placed under the orphan folder,
                        // and B later finds A registered.
                        if (this.IsParentPending(this._allPendingFolders, currentFolder) && followedFolders.Add(currentFolder.FolderID.FolderNodeNumber))
                        {
                            this._allPendingFolders.Add(currentFolder.FolderID.FolderNodeNumber, currentFolder);
                            long parentNodeNumber = currentFolder.ParentFolderID;
                            currentFolder = this._allPendingFolders[parentNodeNumber];
                            result = this._allPendingFolders.Remove(currentFolder.FolderID.FolderNodeNumber);
                            continue;
                        }

                        // A folder whose own number and parent are both already registered is
                        // dropped.
                        if (this._allFolders.ContainsKey(currentFolder.FolderID.FolderNodeNumber) && this._allFolders.ContainsKey(currentFolder.ParentFolderID))
                        {
                            currentFolder = null;
                            continue;
                        }

                        // A parent that never appeared sends the folder to the orphan folder (-1).
                        if (!this.IsParentAlreadyFoundIn(this._allFolders, currentFolder))
                        {
                            currentFolder.ParentFolderID = NTFSReader.OrphanFolderNodeNumber;
                        }

                        // AddFolder renumbers on collision and builds the path from ancestors
                        // placed earlier; subscribers are then notified.
                        this.AddFolder(currentFolder, ref this._allFolders);
                        if (this.eFolderFoundEvent != null)
                        {
                            this.eFolderFoundEvent(currentFolder);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged per folder, and the loop moves on to the next pending
                    // folder.
                    LoggerInstance.Error(ex);
                    if (currentFolder != null)
                    {
                        LoggerInstance.Error("Remaining Count : " + this._allPendingFolders.Count);
                        LoggerInstance.Error("FolderNodeNumber : " + currentFolder.FolderID.FolderNodeNumber, ex);
                        LoggerInstance.Error("ParentFolderID : " + currentFolder.ParentFolderID, ex);
                        LoggerInstance.Error(currentFolder, ex);
                    }
                }
                currentFolder = null;
            }
            return result;
        }

        /// <summary>
        /// Process pending mft file entries.
        /// </summary>
        /// <param name="currentFile"></param>
        private bool ProcessPendingMFTFileEntries(SysFile currentFile)
        {
            bool result = true;
            int fileIndex = 0, previousPercentage = 0, percent = 0, initialCount = 0;
            if (this._allPendingFiles != null)
            {
                initialCount = this._allPendingFiles.Count;
            }
            if (this._allPendingFiles != null && this._allPendingFiles.Count > 0)
            {
                //Before-file percentage is 75
                this._vhdReaderInstance.RaisePercentageEvent(75);
            }
            while (this._allPendingFiles != null && this._allPendingFiles.Count > 0)
            {
                if (this._isStopScan)
                {
                    break;
                }

                fileIndex++;
                if (fileIndex <= initialCount)
                {
                    // Progress covers 75 to 100 and is sent only when it grows. Example: 400
                    // pending files at file 200 give 75 + 50 / 4.0 = 87.5, sent as 87.
                    percent = 75 + (int)(fileIndex * 100 / initialCount / 4.0);
                    if (percent > previousPercentage)
                    {
                        previousPercentage = percent;
                        this._vhdReaderInstance.RaisePercentageEvent(previousPercentage);
                    }
                }
                if (currentFile == null)
                {
                    // A fresh file is taken from the last key and removed from the pending map
                    // before it is placed.
                    long key = this._allPendingFiles.Keys.ElementAt(this._allPendingFiles.Keys.Count - 1);
                    currentFile = this._allPendingFiles[key];
                    result = this._allPendingFiles.Remove(currentFile.FileID.FileNodeNumber);
                }

                if (currentFile != null)
                {
                    // NormalScan handles pending folders before this pass, so a file either finds
                    // its parent now or goes to the orphan folder.
                    if (this.IsParentAlreadyFoundIn(this._allFolders, currentFile))
                    {
                        this.AddFile(currentFile, ref this._allFiles);
                        if (this.eFileFoundEvent != null)
                        {
                            this.eFileFoundEvent(currentFile);
                        }

                    }
                    else
                    {
                        if (this._allFiles.Contains(currentFile.FileID.FileNodeNumber) && this._allFolders.ContainsKey(currentFile.FileID.ParentFolderID.FolderNodeNumber))
                        {
                            currentFile = null;
                            continue;
                        }
                        // Re-parenting to -1 puts the file in the orphan folder's inner map and
                        // gives it a path under that folder.
                        currentFile.FileID.ParentFolderID.FolderNodeNumber = NTFSReader.OrphanFolderNodeNumber;
                        this.AddFile(currentFile, ref this._allFiles);
                        if (this.eFileFoundEvent != null)
                        {
                            this.eFileFoundEvent(currentFile);
                        }

                    }
                }
                currentFile = null;
            }
            return result;
        }

        /// <summary>
        /// Check parent folder is existed or not for given child node.
        /// </summary>
        /// <param name="allFolders">Existing available folders.</param>
        /// <param name="child">Child node</param>
        /// <returns>True, if parent is existed. Else, False.</returns>
        private bool IsParentAlreadyFoundIn(Dictionary<long, Dictionary<long, object>> allFolders, object child)
        {
            // A parent counts as found when its number is an outer key of the folder map, which
            // also includes slots that AddFile created for files only.
            bool bStatus = false;

            if (child is SysFolder)
            {
                SysFolder childFolder = child as SysFolder;
                if (allFolders != null && allFolders.Count > 0 && (allFolders.ContainsKey(childFolder.ParentFolderID)))
                {
                    bStatus = true;
                }
            }
            else if (child is SysFile)
            {
                SysFile childFolder = child as SysFile;
                if (allFolders != null && allFolders.Count > 0 && (allFolders.ContainsKey(childFolder.FileID.ParentFolderID.FolderNodeNumber)))
                {
                    bStatus = true;
                }
            }

            return bStatus;
        }

        /// <summary>
        /// Check whether parent folder is already pending.
        /// </summary>
        /// <param name="pendingFolders">Pending folders</param>
        /// <param name="child">Child folder</param>
        /// <returns>True, if parent is pending. Else, false.</returns>
        private bool IsParentPending(Dictionary<long, SysFolder> pendingFolders, SysFolder child)
        {
            bool bStatus = false;

            if (pendingFolders != null && pendingFolders.Count > 0 && pendingFolders.ContainsKey(child.ParentFolderID))
            {
                bStatus = true;
            }

            return bStatus;
        }

        /// <summary>
        /// Get file information for the given file ID
        /// </summary>
        /// <param name="fileID">file ID</param>
        /// <returns>File Information</returns>
        public SysFile GetFile(FileID fileID)
        {
            // The outer lookup uses the dictionary indexer, so the parent folder number must be
            // registered; the file is then looked up in that folder's inner map by its own number.
            if (_allFolders[fileID.ParentFolderID.FolderNodeNumber] != null && _allFolders[fileID.ParentFolderID.FolderNodeNumber].ContainsKey(fileID.FileNodeNumber))
            {
                return _allFolders[fileID.ParentFolderID.FolderNodeNumber][fileID.FileNodeNumber] as SysFile;
            }
            return null;
        }

        /// <summary>
        /// Get partition information.
        /// </summary>
        /// <param name="currentPartitionInfo">Partition information.</param>
        /// <returns>True, if successfully read. Else, false.</returns>
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            // Must run before NormalScan, since it sets the cluster size, label and MFTStartOffset
            // that the scan depends on.
            bool bStatus = false;
            bStatus = this.ReadNTFSPartitionInformation(ref currentPartitionInfo);
            return bStatus;
        }

        /// <summary>
        /// Deserialize NTFS File system. Not supported by this reader.
        /// </summary>
        /// <param name="p_filePath">File path to deserialize.</param>
        /// <returns>True, if successfully deserialized. Else, False.</returns>
        public bool DeSerialize(string p_filePath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Perform formatted scan of partition file. Not supported by this reader.
        /// </summary>
        /// <param name="p_objScanParams">NTFS File System Read Scan Params.</param>
        /// <returns>True, if successfully scan. Else, False.</returns>
        public bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get all files. Not supported by this reader.
        /// </summary>
        public void GetAllFiles()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get File/Folder Objects
        /// </summary>
        /// <param name="p_objFolderID">File node id</param>
        /// <returns>File Information node</returns>
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            object[] objResult = null;
            if (this._isStopScan)
            {
                return objResult;
            }
            if (this._allFolders != null && this._allFolders.Count > 0)
            {
                // The folder's inner map holds the folder itself under its own number plus its
                // files; each file is first re-sent to the VHD reader through
                // FileSystemReader_eFileFoundEvent.
                Dictionary<long, object> childNodes = this._allFolders[p_objFolderID.FolderNodeNumber];
                foreach (object file in childNodes.Values)
                {
                    if (this._isStopScan)
                    {
                        break;
                    }
                    if (file is SysFile)
                    {
                        this._vhdReaderInstance.FileSystemReader_eFileFoundEvent(file as SysFile);
                    }
                }
                if (childNodes != null && childNodes.Values != null && childNodes.Values.Count > 0)
                {
                    // The result contains every value in the inner map, files and the folder entry
                    // alike.
                    objResult = childNodes.Values.ToArray<object>();
                }
            }
            // The stop flag is cleared on the way out, so a stop request only cuts short the call
            // in progress.
            this._isStopScan = false;
            return objResult;
        }

        /// <summary>
        /// Get the current partition information.
        /// </summary>
        /// <param name="p_btBootSector">Boot sector.</param>
        /// <param name="p_lngRelativeOffset">Relative offset in VHD/VHDX.</param>
        /// <returns>Current partition information.</returns>
        public PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset)
        {
            // Both arguments are ignored; the partition info filled in by GetPartitionInformation
            // is returned.
            return this._currentPartitionInfo;
        }

        /// <summary>
        /// Get file child list. Not supported by this reader.
        /// </summary>
        /// <returns>File child list.</returns>
        public List<SysFile> GetRootDirectoryFiles()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Perform normal Scan.
        /// </summary>
        /// <param name="p_objScanParams">NTFS File System Read Scan Params.</param>
        /// <returns>True, if successfully scanned. Else, False.</returns>
        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            // Clears any earlier stop request so a new scan can run.
            this._isStopScan = false;
            this.CreateCSVReports();
            bool bStatus = false;
            // Reset empties the maps before the root and orphan folders are registered; that order
            // matters because folder placement and ReadPath depend on both being present.
            this.Reset();
            //Create root folder
            bStatus = this.CreateRootFolder();
            if (bStatus)
            {
                bStatus = CreateOrphanFolder();
                if (bStatus)
                {
                    // The three phases run in sequence and the result is that of the last one; the
                    // pending passes run even when the MFT walk failed or was stopped.
                    bStatus = this.ReadMasterFileTable();
                    bStatus = ProcessPendingMFTFolderEntries(null);
                    bStatus = ProcessPendingMFTFileEntries(null);
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Gets or sets the partition offset.
        /// </summary>
        /// <value>The partition offset.</value>
        public long PartitionOffset
        {
            get
            {
                return this._currentPartitionInfo.Offset;
            }
            set
            {
                if (this._currentPartitionInfo == null)
                {
                    this._currentPartitionInfo = new PartitionInfo();
                }
                else
                {
                    this._currentPartitionInfo.Offset = value;
                }
            }
        }

        /// <summary>
        /// Read NTFS contents at the specified cluster index with the given size. Not supported by this reader.
        /// </summary>
        /// <param name="p_objFileID">File ID.</param>
        /// <param name="p_btBuffer">Data buffer.</param>
        /// <param name="p_lngOffset">Volume offset.</param>
        /// <param name="p_intSize">Size to read.</param>
        /// <returns>Result value.</returns>
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Read NTFS contents at the specified file ids. Not supported by this reader.
        /// </summary>
        /// <param name="p_objFileIDs">File IDs.</param>
        public SysFile[] ReadFileNodes(FileID[] p_objFileIDs)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets or sets the reader ID.
        /// </summary>
        /// <value>The reader ID.</value>
        public string ReaderID
        {
            get
            {
                // Read and written through the partition's PartitionID, whose ReaderId also goes
                // into every FolderID this reader creates.
                return this._currentPartitionInfo.PartitionID.ReaderId;
            }
            set
            {
                this._currentPartitionInfo.PartitionID.ReaderId = value;
            }
        }

        /// <summary>
        /// Save NTFS content to external file system. Not supported by this reader.
        /// </summary>
        /// <param name="p_objParam">Parameters.</param>
        /// <returns>Boolean value.</returns>
        public bool SaveFile(object p_objParam)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Serialize NTFS File system. Not supported by this reader.
        /// </summary>
        /// <param name="p_filePath">File path to serialize.</param>
        /// <returns>True, if successfully serialized. Else, False.</returns>
        public bool Serialize(string p_filePath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stop the current scan.
        /// </summary>
        public void StopScan()
        {
            // The flag is volatile so the scanning loops see it; it is checked between attributes,
            // records, pieces, runs and pending entries, and NormalScan clears it when a scan
            // starts.
            this._isStopScan = true;
        }

        #endregion

        #region Public Enums

        /// <summary>
        /// Reported index which points to each type of report.
        /// </summary>
        public enum ReportIndex
        {
            /// <summary>
            /// Index-0 points to all deleted files.
            /// </summary>
            Files = 0,
            /// <summary>
            /// Index-1 points to all deleted folders.
            /// </summary>
            Folders = 1,
            /// <summary>
            /// Index-2 points to all deleted duplicate files.
            /// </summary>
            DuplicateFiles = 2,
            /// <summary>
            /// Index-3 points to all deleted duplicate folders.
            /// </summary>
            DuplicateFolders = 3,
            /// <summary>
            /// Index-4 points to all deleted pending files.
            /// </summary>
            PendingFiles = 4,
            /// <summary>
            /// Index-5 points to all deleted pending folders.
            /// </summary>
            PendingFolders = 5,
            /// <summary>
            /// Index-6 points to orphan report.
            /// </summary>
            Orphans = 6,
        }

        #endregion

        #region IFileSystemReader Implementation

        /// <summary>
        /// The event files found event
        /// </summary>
        public event DelFileFound eFileFoundEvent;
        /// <summary>
        /// The event folder found event
        /// </summary>
        public event DelFolderFound eFolderFoundEvent;

        /// <summary>
        /// Event to get the actual offset
        /// </summary>
        public event DelGetActualOffset eGetActualOffset;
        /// <summary>
        /// The event get buffer event
        /// </summary>
        public event DelGetBuffer eGetBufferEvent;
        /// <summary>
        /// The event update percent
        /// </summary>
        public event UpdatePercent eUpdatePercent;

        #endregion
    }
}
