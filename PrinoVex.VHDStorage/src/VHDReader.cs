/*
 * Reads a VHD disk image and the partitions inside it. The constructor opens the file and parses
 * the footer from its last 512 bytes. For dynamic or differencing images it also parses the header
 * and the block allocation table. It then walks the MBR, its extended partitions or a GPT to build
 * _partitionTable and one file-system reader per supported partition. Those readers are keyed by a
 * GUID in _fileSystemReaders, and Scan, Search, GetFiles, GetFolderFiles and Read route to them by
 * that key and forward their events. Partition parsing reads the virtual disk only through
 * GetDataBufferFromDiskOffset, which maps disk offsets to file offsets.
 */
using TORTEZA.FileSystemReader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PrinoVex.VHDStorage
{
    public partial class VHDReader : TORTEZA.Storage.IStorageReader, System.IDisposable
    {
        #region Constants

        /// <summary>
        /// The footer fills the last 512 bytes of the image. ReadHeader also uses this value as the
        /// file offset of the dynamic header, so the header is read from bytes 512 to 1023 of the
        /// file.
        /// </summary>
        private const short HardDiskFooterStructureSize = 512;

        /// <summary>
        /// ReadHeader reads the whole header in one call but decodes only its cookie and its table
        /// offset, entry count and block size fields.
        /// </summary>
        private const short DynamicHeaderSize = 512;

        private const short DefaultBlockSize = 4096;

        /// <summary>
        /// Size of a disk sector in bytes.
        /// </summary>
        public const int SectorSize = 512;

        /// <summary>
        /// The BAT entry of a block that the image leaves unallocated: the block reads as zeros,
        /// and a VHD data run in it has the offset -1.
        /// </summary>
        public const uint UnallocatedBlock = 0xFFFFFFFF;

        /// <summary>
        /// 34 Sectors to cover two parttions, GPT, MSR and Protective structure
        /// </summary>
        private const int GPTReadRequiredLength = 34 * SectorSize;

        #endregion

        #region Private Members

        /// <summary>
        /// GetChunckRatio returns this value as it stands; -1 is its starting value, which that
        /// method's summary treats as the error result.
        /// </summary>
        private int _chunkRatio = -1;

        private long _currentReadBytes;

        private TORTEZA.FileSystemItems.StorageParams _objStorageParams;

        /// <summary>
        /// Filled once by the constructor through ReadPartitions, and GetPartitions returns this
        /// same array. It stays null when the footer is invalid, the disk reads fail or no
        /// partition of a kept type is found. Scan raises ePartitionFound for each of its entries.
        /// </summary>
        private TORTEZA.FileSystemItems.PartitionInfo[] _partitionTable;

        /// <summary>
        /// Stoage to store temporary files during IO read and DB write
        /// </summary>
        private string _tempStoragePath;

        /// <summary>
        /// Maps the GUID stored in each partition's PartitionID.ReaderId to the NTFS, FAT32 or
        /// FAT16 reader built for it in ReadPartialInformation. GetFiles, Read and GetFolderFiles
        /// index it directly, so an id that is not a key throws KeyNotFoundException, while
        /// GetFileSystemReaderFrom returns null instead. Dispose clears it and sets it to null.
        /// </summary>
        private Dictionary<string, TORTEZA.FileSystemReader.IFileSystemReader> _fileSystemReaders;

        /// <summary>
        /// Times one Scan call: it is reset and restarted at the start of each scan, and the
        /// elapsed whole seconds are logged at the end.
        /// </summary>
        private Stopwatch _stopWatch = new Stopwatch();

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(VHDReader));

        /// <summary>
        /// Byte offsets of every partition already added by ReadPartitions or
        /// ReadPartitionsFromExtended. It lives as long as the reader, so a table entry that
        /// repeats a known offset ends the loop over its table. This keeps extended partition
        /// chains that point back to a partition already seen from adding it again.
        /// </summary>
        HashSet<long> _partitionOffsets;

        /// <summary>
        /// Byte offsets of extended partitions whose boot record ReadExtendedPartitions has already
        /// followed. Each extended table is therefore parsed once, even though nested calls see the
        /// same entries again.
        /// </summary>
        HashSet<long> _partitionExtendedOffsets;

        /// <summary>
        /// Static, so one value is shared by every VHDReader in the process. RaisePercentageEvent
        /// only raises progress above it, and Scan, GetFolderFiles and Dispose set it back to 0.
        /// </summary>
        static int CurrentPercentage = 0;

        /// <summary>
        /// Null until ReadVHDFooter finds a valid cookie. In the code here _vhdType only becomes
        /// Dynamic together with a parsed footer, which the .Value use in the dynamic read path
        /// relies on.
        /// </summary>
        private Core.HardDiskFooterStructure? _vhdFooter;

        private Core.DynamicAndDifferencingDiskHeaderStructure? _dynamicOrDifferencingHeader;

        /// <summary>
        /// Set by a direct cast of the footer's DiskType field, and None when the footer is missing
        /// or invalid. GetDataBufferFromDiskOffset serves only Fixed and Dynamic. For every other
        /// value, Differencing included, it returns false with a null buffer, so no partitions are
        /// found.
        /// </summary>
        private Core.VHDTypeEnum _vhdType;

        private long _dataOffset = -1;

        /// <summary>
        /// File offset of the block allocation table, taken from the dynamic header. It is -1 until
        /// ReadHeader sets it, and stays -1 when the header's cookie check fails.
        /// </summary>
        private long _tableOffset = -1;

        private uint _maxTableEntries;

        /// <summary>
        /// Bytes per block of a dynamic image, from the header. It stays 0 for fixed images, and
        /// GetDataBufferFromDiskOffset checks for 0 before dividing by it.
        /// </summary>
        private uint _blockSize;

        /// <summary>
        /// One entry per block, already in host byte order. Each entry is either UnallocatedBlock
        /// or the value GetDataBufferFromDiskOffset multiplies by SectorSize and adds to the
        /// footer's DataOffset to find the block in the file. Null unless the header was parsed and
        /// its table offset lies inside the file.
        /// </summary>
        private uint[] _blockAllocationTable;

        /// <summary>
        /// Set to a new GUID string in the constructor before partitions are read, because
        /// ReadPartialInformation puts it into every PartitionID.
        /// </summary>
        private string _readerId;

        /// <summary>
        /// Set while Search reads folder items, whose file events are not the search's result.
        /// </summary>
        private bool _isSearching;

        /// <summary>
        /// Set by StopScan; Scan scans no further partition once it is set.
        /// </summary>
        private volatile bool _isStopScan;

        #endregion

        #region Constructor

        /// <summary>
        /// Order matters here. Open must succeed, or the constructor throws with the file path in
        /// the message. ReaderID is set before partitions are read because each PartitionID embeds
        /// it. The footer decides the type, and the header and BAT are loaded before partitions
        /// because dynamic disk reads go through the BAT. A footer without the cookie or a header
        /// that fails its checks leaves the reader constructed with no partitions rather than
        /// throwing.
        /// </summary>
        public VHDReader(TORTEZA.FileSystemItems.StorageParams p_objStorageParams)
        {
            // Loads log4net settings from the application's XML configuration every time a reader
            // is constructed.
            log4net.Config.XmlConfigurator.Configure();

            this._objStorageParams = p_objStorageParams;

            if (!Open())
                throw new NotImplementedException($"{FilePath} open error.");

            ReaderID = System.Guid.NewGuid().ToString();

            if (eUpdatePercent != null) eUpdatePercent(0);

            //
            //Read VHD footer
            //
            bool blnResult = ReadVHDFooter(out _vhdFooter, out _vhdType);

            // With an invalid footer nothing else is parsed; _vhdType stays None, so later disk
            // reads return false.
            if (blnResult)
            {
                //
                //Read additional header information if dynamic vhd
                //
                if (_vhdType == Core.VHDTypeEnum.Dynamic || _vhdType == Core.VHDTypeEnum.Differencing)
                {
                    blnResult = ReadHeader(out this._tableOffset, out this._maxTableEntries, out this._blockSize);

                    // The BAT is loaded only when the header parsed and its table offset lies
                    // inside the image file. Otherwise _blockAllocationTable stays null and every
                    // dynamic disk read returns false. The table is loaded for differencing images
                    // as well, though disk reads do not use it for them.
                    if(blnResult && this._tableOffset >= 0 && this._tableOffset < this.SysReaderInstance.GetLength() && this._maxTableEntries >= 0)
                    {
                        // ReadBlockAllocationTable can hand back an all-zero table together with
                        // false when its file read fails; the table is stored either way and the
                        // flag is not checked afterwards.
                        blnResult = ReadBlockAllocationTable(this._tableOffset, this._maxTableEntries, out this._blockAllocationTable);
                    }
                }

                //
                //Read partition tables
                //
                ReadPartitions(out this._partitionTable);
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Created by Open; it reads raw bytes of the image file by file offset, every other read
        /// in the class goes through it, and Dispose disposes it.
        /// </summary>
        public PrinoVex.IO.SysReader SysReaderInstance { get; private set; }

        public Core.VHDTypeEnum CurrentVHDType
        {
            get
            {
                return this._vhdType;
            }
        }

        public long CurrentReadBytes
        {
            get
            {
                return this._currentReadBytes;
            }
        }

        public long TableOffset
        {
            get
            {
                return this._tableOffset;
            }
        }

        public uint MaxTableEntries
        {
            get
            {
                return this._maxTableEntries;
            }
        }

        public uint BlockSize
        {
            get
            {
                return this._blockSize;
            }
        }

        /// <summary>
        /// Returns the internal array itself, so changing an entry changes how later disk reads map
        /// blocks.
        /// </summary>
        public uint[] BlockAllocationTable
        {
            get
            {
                return this._blockAllocationTable;
            }
        }

        /// <summary>
        /// Null when the image had no valid footer.
        /// </summary>
        public Core.HardDiskFooterStructure? Footer
        {
            get
            {
                return this._vhdFooter;
            }
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Validate IFileSystemReader whether already exists and update it's count/progress
        /// </summary>
        /// <param name="readerId"></param>
        /// <returns></returns>
        private IFileSystemReader GetFileSystemReaderFrom(string readerId)
        {
            // Returns null instead of throwing in four cases: a null or empty id, a null
            // dictionary, an empty dictionary, or an id that is not a key. Search then falls back
            // to matching readers by partition offset.
            IFileSystemReader fileSystemReader = null;

            if (!string.IsNullOrEmpty(readerId))
            {
                //
                //Read File/Folder details using CTK
                //
                if (_fileSystemReaders != null && _fileSystemReaders.Count > 0 && _fileSystemReaders.ContainsKey(readerId))
                {
                    fileSystemReader = _fileSystemReaders[readerId];
                }
            }

            return fileSystemReader;
        }

        /// <summary>
        /// Besides the partition table, it fills _fileSystemReaders through ReadPartitionTable's
        /// second out parameter. The constructor ignores the returned flag and relies on the table
        /// being null when nothing was found.
        /// </summary>
        private bool ReadPartitions(out TORTEZA.FileSystemItems.PartitionInfo[] partitionTable)
        {
            bool blnResult = false;

            partitionTable = null;

            blnResult = ReadPartitionTable(out partitionTable, out _fileSystemReaders);
            
            return blnResult;
        }

        /// <summary>
        /// Decodes the BAT: maxTableEntries entries of four big-endian bytes each, read from
        /// tableOffset in the image file. It returns false with a null table for zero entries, a
        /// table larger than int.MaxValue bytes, or a table that runs past the end of the file.
        /// Example: 4096 entries need 16384 bytes, and entry bytes 00 00 00 10 decode to 16.
        /// </summary>
        private bool ReadBlockAllocationTable(long tableOffset, uint maxTableEntries, out uint[] blockAllocationTable)
        {
            bool blnResult = false;

            blockAllocationTable = null;

            if(maxTableEntries > 0)
            {
                long lngSize = (long)maxTableEntries * 4;

                //
                //Table must fit in memory and within the image file
                //
                if (lngSize > int.MaxValue || tableOffset < 0 || lngSize > SysReaderInstance.GetLength() - tableOffset)
                    return blnResult;

                int intSize = (int)lngSize;

                byte[] bufferBlockAllocationTable = null;

                blnResult = SysReaderInstance.Read(out bufferBlockAllocationTable, tableOffset, intSize);

                // The table is allocated before the read result is checked, so a failed or short
                // read returns an all-zero table together with false.
                blockAllocationTable = new uint[maxTableEntries];

                if (blnResult && bufferBlockAllocationTable != null && bufferBlockAllocationTable.Length >= intSize)
                {
                    byte[] bufferBlock = new byte[4];

                    // i counts entries and j is the matching byte position, 4 × i. Each group of
                    // four bytes is reversed before BitConverter because the file stores them
                    // big-endian, and this reversal assumes a little-endian host.
                    for(int i = 0, j = 0; i < maxTableEntries; i++, j = j + 4)
                    {
                        Array.Copy(bufferBlockAllocationTable, j, bufferBlock, 0, 4);
                        Array.Reverse(bufferBlock);

                        blockAllocationTable[i] = BitConverter.ToUInt32(bufferBlock, 0);
                    }
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Counts the whole blocks before the sector. Example: sector 9000 with 4096 sectors per
        /// block is in block 2.
        /// </summary>
        private long GetBlockNumber(long rawSectorNumber, long sectorsPerBlock)
        {
            return rawSectorNumber / sectorsPerBlock;
        }

        /// <summary>
        /// Position of the sector inside its block. Example: sector 9000 with 4096 sectors per
        /// block is sector 808 of block 2 (9000 − 8192).
        /// </summary>
        private long GetSectorInBlock(long rawSectorNumber, long sectorsPerBlock)
        {
            return rawSectorNumber % sectorsPerBlock;
        }

        /// <summary>
        /// Reads 512 bytes at file offset 512 and decodes three big-endian fields: the table offset
        /// (bytes 16–23), the entry count (28–31) and the block size (32–35). The outputs start as
        /// -1, 0 and 0. If the cookie does not match, it returns the read's own result, which can
        /// be true, with those defaults. The constructor then rejects the -1 offset and skips the
        /// BAT.
        /// </summary>
        private bool ReadHeader(out long tableOffset, out uint maxTableEntries, out uint blockSize)
        {
            tableOffset = -1;
            maxTableEntries = 0;
            blockSize = 0;

            bool blnResult = false;

            long offset = HardDiskFooterStructureSize;
            byte[] expectedHeaderData = null;

            blnResult = SysReaderInstance.Read(out expectedHeaderData, offset, DynamicHeaderSize);

            if(blnResult && expectedHeaderData != null && expectedHeaderData.Length == DynamicHeaderSize)
            {
                bool blnIsValidFooter = this.IsValidHeader(expectedHeaderData);

                if(!blnIsValidFooter)
                {
                    return blnResult;
                }


                byte[] _buffer = null;

                int index = 0;

                //Cookie
                index = index + 8;

                //TablePhysicalOffset
                index = index + 8;
                // The two skips above pass the cookie (bytes 0–7) and bytes 8–15, so the table
                // offset read here is bytes 16–23, reversed from big-endian.
                _buffer = new byte[8];
                Array.Copy(expectedHeaderData, index, _buffer, 0, 8);
                Array.Reverse(_buffer);
                tableOffset = BitConverter.ToInt64(_buffer, 0);
                index = index + 8;

                //MaxTableEntries
                index = index + 4;
                // The skip above passes bytes 24–27, so the entry count read here is bytes 28–31.
                _buffer = new byte[4];
                Array.Copy(expectedHeaderData, index, _buffer, 0, 4);
                Array.Reverse(_buffer);
                maxTableEntries = BitConverter.ToUInt32(_buffer, 0);
                index = index + 4;

                //BlockSize
                Array.Copy(expectedHeaderData, index, _buffer, 0, 4);
                // The block size, bytes 32–35, reuses the 4-byte buffer that Array.Copy just
                // refilled. Example: bytes 00 20 00 00 reverse to 0x200000, which is 2097152 bytes
                // per block.
                Array.Reverse(_buffer);
                blockSize = BitConverter.ToUInt32(_buffer, 0);
                index = index + 4;

                blnResult = true;
            }

            return blnResult;
        }

        /// <summary>
        /// True only when the buffer holds at least 8 bytes and they equal the eight ASCII
        /// characters compared below. The length check keeps the indexing inside the array.
        /// </summary>
        private bool IsValidFooter(byte[] dataBuffer)
        {
            bool blnResults = false;

            //8-byte signature identifier
            if (dataBuffer != null && dataBuffer.Length >= 8 && dataBuffer[0] == (byte)'c' && dataBuffer[1] == (byte)'o' && dataBuffer[2] == (byte)'n' && dataBuffer[3] == (byte)'e' && dataBuffer[4] == (byte)'c' && dataBuffer[5] == (byte)'t' && dataBuffer[6] == (byte)'i' && dataBuffer[7] == (byte)'x')
                blnResults = true;

            return blnResults;
        }

        /// <summary>
        /// Same test as IsValidFooter, but against the dynamic header's own eight-character cookie.
        /// </summary>
        private bool IsValidHeader(byte[] dataBuffer)
        {
            bool blnResults = false;

            //8-byte signature identifier
            if (dataBuffer != null && dataBuffer.Length >= 8 && dataBuffer[0] == (byte)'c' && dataBuffer[1] == (byte)'x' && dataBuffer[2] == (byte)'s' && dataBuffer[3] == (byte)'p' && dataBuffer[4] == (byte)'a' && dataBuffer[5] == (byte)'r' && dataBuffer[6] == (byte)'s' && dataBuffer[7] == (byte)'e')
                blnResults = true;

            return blnResults;
        }

        /// <summary>
        /// Reads the last 512 bytes of the file and decodes the footer's fields at fixed byte
        /// offsets: features 8, format version 12, data offset 16, timestamp 24, creator version
        /// 32, host OS 36, sizes 40 and 48, geometry 56, disk type 60, checksum 64, unique id 68
        /// and saved state 84. With a bad cookie it returns the read's result, which can be true,
        /// while the footer stays null and the type None. The constructor then reads no header, and
        /// the None type makes partition reads find nothing.
        /// </summary>
        private bool ReadVHDFooter(out Core.HardDiskFooterStructure? vhdfooter, out Core.VHDTypeEnum vhdType)
        {
            bool blnResult = false;
            byte[] expectedFooterData = null;
            byte[] _buffer = null;
            vhdfooter = null;
            vhdType = Core.VHDTypeEnum.None;

            blnResult = SysReaderInstance.Read(out expectedFooterData, SysReaderInstance.GetLength() - VHDReader.HardDiskFooterStructureSize, VHDReader.HardDiskFooterStructureSize);

            if (blnResult && expectedFooterData != null && expectedFooterData.Length == VHDReader.HardDiskFooterStructureSize)
            {
                bool blnIsValidFooter = this.IsValidFooter(expectedFooterData);

                if (!blnIsValidFooter)
                {
                    return blnResult;
                }

                int index = 0;

                // Cookie and CreatorApplication are taken in file byte order, without the reversal
                // that the other multi-byte fields get.
                Core.HardDiskFooterStructure hardDiskFooter = new Core.HardDiskFooterStructure();

                //Cookie
                hardDiskFooter.Cookie = BitConverter.ToUInt64(expectedFooterData, index);
                index = index + 8;

                //Features
                Array.Reverse(expectedFooterData, index, 4);
                // Array.Reverse flips these four bytes in place inside expectedFooterData. Each
                // field's range is reversed once and the ranges do not overlap, so later fields
                // still decode correctly, but the buffer no longer matches the file.
                hardDiskFooter.Features = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //FileFormatVersion
                Array.Reverse(expectedFooterData, index, 4);
                hardDiskFooter.FileFormatVersion = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //DataOffset
                _buffer = new byte[8];
                Array.Copy(expectedFooterData, index, _buffer, 0, 8);
                Array.Reverse(_buffer);
                // DataOffset, bytes 16–23. For dynamic images GetDataBufferFromDiskOffset adds
                // this value to every block's physical offset.
                hardDiskFooter.DataOffset = BitConverter.ToInt64(_buffer, 0);
                index = index + 8;

                //TimeStamp
                Array.Reverse(expectedFooterData, index, 4);
                hardDiskFooter.TimeStamp = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //CreatorApplication
                hardDiskFooter.CreatorApplication = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //CreatorVersion
                Array.Reverse(expectedFooterData, index, 4);
                hardDiskFooter.CreatorVersion = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //CreatorHostOS
                Array.Reverse(expectedFooterData, index, 4);
                hardDiskFooter.CreatorHostOS = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //OriginalSize
                Array.Copy(expectedFooterData, index, _buffer, 0, 8);
                Array.Reverse(_buffer);
                // OriginalSize and CurrentSize reuse the 8-byte buffer, from bytes 40–47 and
                // 48–55.
                hardDiskFooter.OriginalSize = BitConverter.ToUInt64(_buffer, 0);
                index = index + 8;

                //CurrentSize
                Array.Copy(expectedFooterData, index, _buffer, 0, 8);
                Array.Reverse(_buffer);
                hardDiskFooter.CurrentSize = BitConverter.ToUInt64(_buffer, 0);
                index = index + 8;

                //DiskGeometry
                Array.Reverse(expectedFooterData, index, 4);
                hardDiskFooter.DiskGeometry = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //DiskType
                _buffer = new byte[4];
                Array.Copy(expectedFooterData, index, _buffer, 0, 4);
                Array.Reverse(_buffer);
                hardDiskFooter.DiskType = BitConverter.ToUInt32(_buffer, 0);
                index = index + 4;

                // The cast keeps any number, so a DiskType that matches no enum member still
                // becomes a type. GetDataBufferFromDiskOffset serves such a type as neither Fixed
                // nor Dynamic.
                vhdType = (Core.VHDTypeEnum)hardDiskFooter.DiskType;

                //Checksum
                Array.Reverse(expectedFooterData, index, 4);
                hardDiskFooter.Checksum = BitConverter.ToUInt32(expectedFooterData, index);
                index = index + 4;

                //UniqueId
                hardDiskFooter.UniqueId = new byte[16];
                // UniqueId, bytes 68–83, is copied out and then reversed as a whole 16-byte array.
                Array.Copy(expectedFooterData, index, hardDiskFooter.UniqueId, 0, 16);
                Array.Reverse(hardDiskFooter.UniqueId);
                index = index + 16;

                //SavedState
                hardDiskFooter.SavedState = expectedFooterData[index];
                // SavedState is the single byte 84; the footer's remaining bytes are not decoded.
                index = index + 1;

                vhdfooter = hardDiskFooter;

                blnResult = true;
            }

            return blnResult;
        }

        /// <summary>
        /// Returns true only when it had to create the directory and the creation succeeded. A null
        /// or empty path, or a directory that already exists, gives false. Scan ignores the result.
        /// </summary>
        private bool CreateTemporaryStoragePath(string temporaryStoragePath)
        {
            bool blnResult = false;

            if (!string.IsNullOrEmpty(temporaryStoragePath))
            {
                //
                //Create directory to have temporary storage if not exists
                //
                if (!Directory.Exists(temporaryStoragePath))
                {
                    DirectoryInfo di = Directory.CreateDirectory(temporaryStoragePath);

                    if (di != null && di.Exists)
                        blnResult = true;
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Uses the scan's TmpStoragePath when it is set. Otherwise it builds a folder named by
        /// Common.TempStorageFolderName inside the parent of the assembly's folder. Example: an
        /// assembly at /app/bin/Reader.dll loses its file name, giving /app/bin, then its last
        /// folder, giving /app; the result is /app, the separator and the folder name.
        /// </summary>
        private string GetTemporaryStoragePath()
        {
            //Use _tmpStoragePath if not provided
            //Default location will use \\Temp folder in subdirectory from Assembly location

            if (string.IsNullOrEmpty(_tempStoragePath))
            {
                string executableFilePath = Assembly.GetExecutingAssembly().Location;

                //Remove the last \\ExecutableName.exe string
                executableFilePath = executableFilePath.Remove(executableFilePath.LastIndexOf(Path.DirectorySeparatorChar));

                //Remove the last \\bin string
                string rootFolderPath = executableFilePath.Remove(executableFilePath.LastIndexOf(Path.DirectorySeparatorChar));

                //Get the Temp full directory path
                string temporaryStoragePath = rootFolderPath + Path.DirectorySeparatorChar + Common.TempStorageFolderName;

                return temporaryStoragePath;
            }

            //Else return user provided temporary storage path
            return _tempStoragePath;
        }

        /// <summary>
        /// Fails without throwing when FilePath is null or the file does not exist. Otherwise it
        /// creates SysReaderInstance, which stays set even if its Open returns false.
        /// </summary>
        private bool Open()
        {
            bool blnResult = false;

            if (FilePath == null || !File.Exists(FilePath))
            {
                return blnResult;
            }

            //
            //Create disk reader instance
            //
            SysReaderInstance = new PrinoVex.IO.SysReader(FilePath);
            blnResult = SysReaderInstance.Open();

            return blnResult;
        }

        /// <summary>
        /// Reads the first GPTReadRequiredLength bytes of the virtual disk (34 sectors, 17408
        /// bytes) through the disk mapping and parses the MBR there, which may hand over to GPT. It
        /// then drops extended entries, whose logical partitions were already added, and creates
        /// the file-system readers. A short read leaves both outputs null, and
        /// ReadPartialInformation runs only when at least one partition remains.
        /// </summary>
        private bool ReadPartitionTable(out TORTEZA.FileSystemItems.PartitionInfo[] partitionTable, out Dictionary<string, IFileSystemReader> fileSystemReaders)
        {
            bool blnResult = false;

            byte[] bufferPartitionTable = null;

            partitionTable = null;
            fileSystemReaders = null;

            blnResult = GetDataBufferFromDiskOffset(0, out bufferPartitionTable, VHDReader.GPTReadRequiredLength);

            if (bufferPartitionTable != null && bufferPartitionTable.Length == VHDReader.GPTReadRequiredLength)
            {
                List<TORTEZA.FileSystemItems.PartitionInfo> listPartitionInfo = null;

                // Index 0 and a null parent mean the entries hold absolute sectors from the start
                // of the disk; a fallback offset of 0 turns the fallback off.
                blnResult = ReadPartitions(0, ref bufferPartitionTable, out listPartitionInfo, null, 0);

                //
                //Remove the Extended partitions if any
                //Use like LINQ
                //
                listPartitionInfo = RemoveAllExtendedPartitionsIfAny(listPartitionInfo);

                // Extended entries were only needed to reach the logical partitions appended after
                // them. RemoveAllExtendedPartitionsIfAny returns null for an empty list, and the
                // check here treats that as no partitions.
                if (blnResult && listPartitionInfo != null && listPartitionInfo.Count > 0)
                {
                    partitionTable = listPartitionInfo.ToArray();

                    //
                    //Read partial volume information
                    //
                    blnResult = ReadPartialInformation(ref partitionTable, out fileSystemReaders);
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Returns a new list without extended entries. A null list gives null, and an empty list
        /// also gives null because the result list is created only when there are entries.
        /// </summary>
        private List<TORTEZA.FileSystemItems.PartitionInfo> RemoveAllExtendedPartitionsIfAny(List<TORTEZA.FileSystemItems.PartitionInfo> partitionTable)
        {
            if (partitionTable == null)
                return null;

            List<TORTEZA.FileSystemItems.PartitionInfo> listPartitions = null;

            if (partitionTable.Count > 0)
                listPartitions = new List<TORTEZA.FileSystemItems.PartitionInfo>();

            for (int i = 0; i < partitionTable.Count; i++)
            {
                if (!IsPartitionTypeExtended(partitionTable[i].FileSystemType))
                {
                    listPartitions.Add(partitionTable[i]);
                }
            }

            return listPartitions;
        }

        /// <summary>
        /// Parses one MBR table in dataBuffer. index starts at 0x1C2, the type byte of the first
        /// 16-byte entry at 446; from each type byte, +4 holds the start sector and +8 the sector
        /// count, both little-endian. The loop stops at the first type byte of 0 or at
        /// BootSectorSize. Each offset is checked by reading a boot sector there. Extended, NTFS,
        /// FAT32, FAT32_LBA and FAT16 entries are kept, type 0xEE hands over to GPT and returns at
        /// once, and other types are skipped.
        /// </summary>
        private bool ReadPartitions(int index, ref byte[] dataBuffer, out List<TORTEZA.FileSystemItems.PartitionInfo> partitionTable, TORTEZA.FileSystemItems.PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended)
        {
            if (_partitionOffsets == null)
                _partitionOffsets = new HashSet<long>();
            
            bool blnResult = true;

            index += 0x1C2;// 450 actual partition data starting offset

            partitionTable = null;

            if (this.IsBootSignatureFound(ref dataBuffer))
            {
                for (; index < dataBuffer.Length && (dataBuffer[index] != 0 && index < Common.BootSectorSize); index += Common.PartitionEntrySizeInBootRecord)
                {
                    if (dataBuffer[index] != 0)
                    {
                        long diskOffset = 0;
                        long diskOffsetInSectors = 0;
                        long sizeInSectors = 0;

                        int indexPartitionInfo = index;

                        TORTEZA.FileSystemItems.PartitionInfo pi = new TORTEZA.FileSystemItems.PartitionInfo();

                        // The raw MBR type byte is cast straight to FileSystemType, so the enum
                        // members below are matched by their numeric type codes.
                        pi.FileSystemType = (TORTEZA.FileSystemItems.FileSystemType)dataBuffer[indexPartitionInfo];

                        //Skip boot indicator and cloud indicator
                        indexPartitionInfo += 4;

                        //Disk offset in sectors
                        diskOffsetInSectors = BitConverter.ToUInt32(dataBuffer, indexPartitionInfo);
                        indexPartitionInfo += 4;
                        // In an extended partition's table the start sector is relative to the
                        // parent, so the parent's OffsetInSectors is added. Example: a parent at
                        // sector 4096 and a relative start of 63 give sector 4159, byte offset
                        // 2129408.
                        diskOffsetInSectors = diskOffsetInSectors + (partitionInfo == null ? 0 : partitionInfo.OffsetInSectors);
                        diskOffset = diskOffsetInSectors * SectorSize;

                        //Size in sectors
                        sizeInSectors = BitConverter.ToUInt32(dataBuffer, indexPartitionInfo);

                        pi.TotalSpace = sizeInSectors * SectorSize;

                        indexPartitionInfo += 4;

                        if (partitionTable == null)
                            partitionTable = new List<TORTEZA.FileSystemItems.PartitionInfo>();

                        //Validate disk offset by reading boot sector and checking signature
                        //
                        if (IsValidPartitionOffset(diskOffset, pi))
                        {
                            pi.Offset = diskOffset;
                            pi.OffsetInSectors = diskOffsetInSectors;
                        }
                        //
                        //Else use/find for nextPartitionDiskOffsetFromExtended
                        //Usually nextPartitionDiskOffsetFromExtended has a valid value for Extended Partition
                        //
                        else if (nextPartitionDiskOffsetFromExtended > 0)
                        {
                            diskOffset = nextPartitionDiskOffsetFromExtended;

                            if (IsValidPartitionOffset(diskOffset, pi))
                            {
                                pi.Offset = nextPartitionDiskOffsetFromExtended;
                                pi.OffsetInSectors = nextPartitionDiskOffsetFromExtended / SectorSize;
                            }
                        }

                        // index still points at this entry's type byte. 0xEE marks a protective
                        // MBR, so the partitions come from the GPT in the same buffer. The method
                        // returns true only if GetGPTEntries kept at least one NTFS or FAT32
                        // partition, and extended partitions are not followed on this path.
                        if (dataBuffer[index] == 0xEE)//GPT
                        {
                            partitionTable = GetGPTEntries(dataBuffer);

                            //
                            //Could be MSR then return true
                            //MSR Not supported in VHD/VHDx
                            //
                            if (partitionTable == null || partitionTable.Count <= 0)
                                return false;
                            else
                                return true;
                        }
                        else if (IsPartitionTypeExtended(pi.FileSystemType) || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.NTFS
                            || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.FAT32
                            || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.FAT32_LBA
                            || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.FAT16)
                        {
                            // A repeated offset ends the loop for the rest of this table, not just
                            // for this entry.
                            if(_partitionOffsets.Contains(pi.Offset))
                            {
                                //Incase no more partitions should be returned
                                break;
                            }

                            _partitionOffsets.Add(pi.Offset);
                            partitionTable.Add(pi);
                        }

                        blnResult = true;
                    }
                }
            }

            //
            //Identify extended partition (Type = 5) and any next partition tables
            //
            blnResult = ReadExtendedPartitions(ref dataBuffer, ref partitionTable);

            // The result is ReadExtendedPartitions' flag alone, which is true when the list is
            // null or empty. A buffer without a boot signature therefore returns true with a null
            // list, so callers must test the list.
            return blnResult;
        }

        /// <summary>
        /// Follows each extended entry whose offset is not yet in _partitionExtendedOffsets. It
        /// reads the boot record at the entry's offset and, if the record has the boot signature,
        /// parses it with ReadPartitionsFromExtended. The extended entry is the parent, and its end
        /// (offset plus TotalSpace) is the fallback offset. Logical partitions found are appended
        /// to partitionTable, and nested extended entries are followed when
        /// ReadPartitionsFromExtended calls back into this method. buffer is passed by ref, so the
        /// caller's buffer ends up holding the last boot record read here.
        /// </summary>
        private bool ReadExtendedPartitions(ref byte[] buffer, ref List<TORTEZA.FileSystemItems.PartitionInfo> partitionTable)
        {
            if (_partitionExtendedOffsets == null)
                _partitionExtendedOffsets = new HashSet<long>();
            
            bool blnResult = true;

            if (partitionTable == null || partitionTable.Count == 0)
            {
                return blnResult;
            }

            List<TORTEZA.FileSystemItems.PartitionInfo> listPartitions = null;

            //
            //Iterate each and read the Extended partition it's next partition tables
            //
            for (int i = 0; i < partitionTable.Count; i++)
            {
                //1. Look for Extended Partition
                if (IsPartitionTypeExtended(partitionTable[i].FileSystemType) && !_partitionExtendedOffsets.Contains(partitionTable[i].Offset))
                {
                    _partitionExtendedOffsets.Add(partitionTable[i].Offset);
                    //2. Read extended partition's next partition table that has a valid mbr boot signature
                    buffer = null;
                    blnResult = GetDataBufferFromDiskOffset(partitionTable[i].Offset, out buffer, Common.BootSectorSize);

                    if (blnResult && IsBootSignatureFound(ref buffer))
                    {
                        //3. Read next partition tables and pass partition info of extended to validate offset/size
                        blnResult = ReadPartitionsFromExtended(0, ref buffer, out listPartitions, partitionTable[i], partitionTable[i].Offset + partitionTable[i].TotalSpace);
                    }
                }
            }

            if (listPartitions != null && listPartitions.Count > 0)
            {
                // Entries are taken from the end of listPartitions, so they are appended in
                // reverse order: a list A, B is added as B, A.
                while (listPartitions.Count > 0)
                {
                    TORTEZA.FileSystemItems.PartitionInfo pi = listPartitions[listPartitions.Count - 1];
                    partitionTable.Add(pi);
                    listPartitions.RemoveAt(listPartitions.Count - 1);
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Works like ReadPartitions, applied to an extended boot record with the extended entry as
        /// parent, but it has no GPT branch. It also tries a third offset when both the computed
        /// offset and the fallback lack a boot signature: last, the end of the previous entry in
        /// this table. Example: an entry at 1048576 with 104857600 bytes sets last to 105906176,
        /// which the next entry tries if needed.
        /// </summary>
        private bool ReadPartitionsFromExtended(int index, ref byte[] dataBuffer, out List<TORTEZA.FileSystemItems.PartitionInfo> partitionTable, TORTEZA.FileSystemItems.PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended)
        {
            if (_partitionOffsets == null)
                _partitionOffsets = new HashSet<long>();
            
            long extendedPartitionDiskOffset = partitionInfo.Offset;
            long extendedPartitionTotalSpace = partitionInfo.TotalSpace;//includes initialize dps bytes for extended volume
            
            bool blnResult = true;

            index += 0x1C2;// 450 actual partition data starting offset

            partitionTable = null;

            long last = 0;

            if (this.IsBootSignatureFound(ref dataBuffer))
            {
                for (; index < dataBuffer.Length && (dataBuffer[index] != 0 && index < Common.BootSectorSize); index += Common.PartitionEntrySizeInBootRecord)
                {
                    if (dataBuffer[index] != 0)
                    {
                        long diskOffset = 0;
                        long diskOffsetInSectors = 0;
                        long sizeInSectors = 0;

                        int indexPartitionInfo = index;

                        TORTEZA.FileSystemItems.PartitionInfo pi = new TORTEZA.FileSystemItems.PartitionInfo();

                        pi.FileSystemType = (TORTEZA.FileSystemItems.FileSystemType)dataBuffer[indexPartitionInfo];

                        //Skip boot indicator and cloud indicator
                        indexPartitionInfo += 4;

                        //Disk offset in sectors
                        diskOffsetInSectors = BitConverter.ToUInt32(dataBuffer, indexPartitionInfo);
                        indexPartitionInfo += 4;
                        diskOffsetInSectors = diskOffsetInSectors + (partitionInfo == null ? 0 : partitionInfo.OffsetInSectors);
                        diskOffset = diskOffsetInSectors * SectorSize;

                        //Size in sectors
                        sizeInSectors = BitConverter.ToUInt32(dataBuffer, indexPartitionInfo);

                        pi.TotalSpace = sizeInSectors * SectorSize;

                        indexPartitionInfo += 4;

                        if (partitionTable == null)
                            partitionTable = new List<TORTEZA.FileSystemItems.PartitionInfo>();

                        //Validate disk offset by reading boot sector and checking signature
                        //
                        if (IsValidPartitionOffset(diskOffset, pi))
                        {
                            pi.Offset = diskOffset;
                            pi.OffsetInSectors = diskOffsetInSectors;
                        }
                        //
                        //Else use/find for nextPartitionDiskOffsetFromExtended
                        //Usually nextPartitionDiskOffsetFromExtended has a valid value for Extended Partition
                        //
                        else if (nextPartitionDiskOffsetFromExtended > 0)
                        {
                            diskOffset = nextPartitionDiskOffsetFromExtended;

                            if (IsValidPartitionOffset(diskOffset, pi))
                            {
                                pi.Offset = nextPartitionDiskOffsetFromExtended;
                                pi.OffsetInSectors = nextPartitionDiskOffsetFromExtended / SectorSize;
                            }
                            else
                            {
                                // last is 0 before the first entry, and the last > 0 test skips
                                // this try in that case.
                                diskOffset = last;

                                //Using last element offset, because some volume might not have boot signature 
                                //required to capture counts. IsValidPartitionOffset need mapping to capture file system types
                                //for Microsoft Reserved Partition for knowing purposes
                                if (last > 0 && IsValidPartitionOffset(diskOffset, pi))
                                {
                                    pi.Offset = diskOffset;
                                    pi.OffsetInSectors = diskOffset / SectorSize;
                                }
                            }
                        }

                        if (IsPartitionTypeExtended(pi.FileSystemType) || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.NTFS
                            || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.FAT32
                            || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.FAT32_LBA
                            || pi.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.FAT16)
                        {
                            if (_partitionOffsets.Contains(pi.Offset))
                            {
                                //Incase no more partitions should be returned
                                break;
                            }

                            _partitionOffsets.Add(pi.Offset);
                            partitionTable.Add(pi);
                        }

                        blnResult = true;

                        // Updated for every non-empty entry, whether kept or not, and taken from
                        // pi.Offset even when no offset validated.
                        last = pi.Offset + pi.TotalSpace;
                    }
                }
            }

            //
            //Identify extended partition (Type = 5) and any next partition tables
            //
            blnResult = ReadExtendedPartitions(ref dataBuffer, ref partitionTable);

            return blnResult;
        }

        /// <summary>
        /// Parses GPT entries from the 34-sector buffer read at disk offset 0. The header signature
        /// is checked in sector 1 (byte 512), and 128-byte entries start in sector 2 (byte 1024).
        /// Each entry gives its first and last sector (bytes 32–47) and a 72-byte UTF-16 name
        /// (bytes 56–127). The loop ends at the first entry with an all-zero type GUID. Null when
        /// no entry is found; otherwise the list keeps only partitions that ReadBootSector leaves
        /// as NTFS or FAT32, and it can be empty.
        /// </summary>
        private List<TORTEZA.FileSystemItems.PartitionInfo> GetGPTEntries(byte[] dataBuffer)
        {
            List<TORTEZA.FileSystemItems.PartitionInfo> partitionTable = null;

            if (dataBuffer != null && dataBuffer.Length >= VHDReader.GPTReadRequiredLength)
            {
                bool blnEntry = IsGPTHeaderFound(dataBuffer);

                if (blnEntry)
                {
                    int index = 1024; //GUID partition table starts @ block 2
                    int partitionEntriesCount = 128;

                    // The loop adds 72 and the body adds 32 + 8 + 8 + 8 = 56, so each pass moves
                    // 128 bytes, one entry. The 16384 bytes after byte 1024 hold exactly 128
                    // entries, so both loop bounds end at the same place.
                    for (int i = 0; index < dataBuffer.Length && i < partitionEntriesCount; index += 72, i++)
                    {
                        //Validate the partition entry
                        blnEntry = this.IsValidGPTPartition(dataBuffer, index);

                        if(!blnEntry)
                        {
                            //Incase no more partitions should be returned
                            break;
                        }

                        //
                        //Skip the partition type/full volume GUIDs
                        //
                        index = index + 32;

                        // The skip above passed the type GUID and the unique partition GUID, 16
                        // bytes each, so the first sector comes next.
                        TORTEZA.FileSystemItems.PartitionInfo partitionInfo = new TORTEZA.FileSystemItems.PartitionInfo();

                        //Offset
                        partitionInfo.OffsetInSectors = BitConverter.ToInt64(dataBuffer, index);
                        index = index + 8;
                        partitionInfo.Offset = (partitionInfo.OffsetInSectors * SectorSize);

                        partitionInfo.PartitionID = new TORTEZA.FileSystemItems.PartitionId();

                        // This PartitionId holds the byte offset, and ReadPartialInformation
                        // replaces it later. TotalSpace below counts through the last sector.
                        // Example: first sector 2048 and last sector 206847 give 206848 × 512 −
                        // 1048576 = 104857600 bytes.
                        partitionInfo.PartitionID.PartitionIdOrOffset = partitionInfo.Offset;

                        //Partition Size
                        //The ending LBA is inclusive, so the partition ends one sector after it
                        partitionInfo.TotalSpace = (BitConverter.ToInt64(dataBuffer, index) + 1) * SectorSize - partitionInfo.Offset;

                        //Readjust index to partition label
                        index = index + 8;

                        //Attributes
                        index = index + 8;

                        //Partition label
                        byte[] _buffer = new byte[72];
                        Array.Copy(dataBuffer, index, _buffer, 0, 72);
                        // The 72-byte name is UTF-16LE, and its NUL padding is removed.
                        // ReadPartialInformation later overwrites this label with a default one.
                        partitionInfo.PartitionLabel = System.Text.Encoding.Unicode.GetString(_buffer);
                        partitionInfo.PartitionLabel = partitionInfo.PartitionLabel.Replace("\0", string.Empty);

                        if (partitionTable == null)
                            partitionTable = new List<TORTEZA.FileSystemItems.PartitionInfo>();

                        partitionTable.Add(partitionInfo);
                    }
                }
            }

            if(partitionTable != null && partitionTable.Count > 0)
            {
                List<TORTEZA.FileSystemItems.PartitionInfo> partitionInfoApplicableList = new List<TORTEZA.FileSystemItems.PartitionInfo>();

                for (int i = 0; i < partitionTable.Count; i++)
                {
                    TORTEZA.FileSystemItems.PartitionInfo partitionInfo = partitionTable[i];

                    // ReadBootSector sets the type from the boot sector's file-system signature.
                    // FAT16 partitions are not kept on this path.
                    ReadBootSector(ref partitionInfo);

                    if (partitionInfo.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.NTFS || partitionInfo.FileSystemType == TORTEZA.FileSystemItems.FileSystemType.FAT32)
                    {
                        partitionInfoApplicableList.Add(partitionInfo);
                    }
                }

                partitionTable = partitionInfoApplicableList;
            }

            return partitionTable;
        }

        /// <summary>
        /// True when the BootSectorSize bytes read at startOffset end in the 0x55 0xAA boot
        /// signature. The read's own result is overwritten, and a failed read gives a null buffer
        /// and therefore false. A negative offset is rejected without reading; past that check, the
        /// sector read is stored on currentPartitionInfo.BootSector every time.
        /// </summary>
        private bool IsValidPartitionOffset(long startOffset, TORTEZA.FileSystemItems.PartitionInfo currentPartitionInfo)
        {
            bool blnResult = false;

            if (startOffset >= 0)
            {
                //Ignore boot sector for fixed or dynamic
                //Start the raw sector number based on VHD type, Dynamic/Fixed
                //Track the calculated sector number by counting the BAT

                byte[] buffer = null;

                blnResult = GetDataBufferFromDiskOffset(startOffset, out buffer, Common.BootSectorSize);

                blnResult = this.IsBootSignatureFound(ref buffer);

                currentPartitionInfo.BootSector = buffer;
            }

            return blnResult;
        }

        /// <summary>
        /// Reads the partition's first sector and takes bytes per sector from bytes 11–12 and
        /// sectors per cluster from byte 13. Their product is BytesPerCluster, for example 512 × 8
        /// = 4096. The type changes only when a signature is found. A short or failed read leaves
        /// the partition unchanged and returns the read's result.
        /// </summary>
        private bool ReadBootSector(ref TORTEZA.FileSystemItems.PartitionInfo partitionInfo)
        {
            bool blnResult = false;

            //Ignore boot sector for fixed or dynamic
            //Start the raw sector number based on VHD type, Dynamic/Fixed
            //Track the calculated sector number by counting the BAT
            long diskOffset = partitionInfo.Offset;

            byte[] dataBuffer = null;

            blnResult = GetDataBufferFromDiskOffset(diskOffset, out dataBuffer, Common.BootSectorSize);

            if (blnResult && dataBuffer != null && dataBuffer.Length == Common.BootSectorSize)
            {
                partitionInfo.BytesPerSectors = BitConverter.ToUInt16(dataBuffer, 0xb);
                partitionInfo.SectorsPerCluster = dataBuffer[0xD];

                partitionInfo.BytesPerCluster = partitionInfo.BytesPerSectors * partitionInfo.SectorsPerCluster;

                //
                //Refine for NTFS/FAt12/16/32
                //
                TORTEZA.FileSystemItems.FileSystemType? fileSystemType = GetFileSystemType(dataBuffer);

                if (fileSystemType != null)
                {
                    partitionInfo.FileSystemType = fileSystemType.Value;
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Checks NTFS, then FAT32, then FAT16, and takes the first match; null when none matches.
        /// </summary>
        private TORTEZA.FileSystemItems.FileSystemType? GetFileSystemType(byte[] dataBuffer)
        {
            TORTEZA.FileSystemItems.FileSystemType? type = null;

            //NTFS
            //FAT32
            //FAT16
            if (IsNTFSSignatureFound(dataBuffer))
            {
                type = TORTEZA.FileSystemItems.FileSystemType.NTFS;
            }
            else if (IsFAT32SignatureFound(dataBuffer))
            {
                type = TORTEZA.FileSystemItems.FileSystemType.FAT32;
            }
            else if (IsFAT16SignatureFound(dataBuffer))
            {
                type = TORTEZA.FileSystemItems.FileSystemType.FAT16;
            }

            return type;
        }

        /// <summary>
        /// Compares the four bytes at offsets 3 to 6, the OEM name field of a boot sector, with
        /// fixed values; the buffer must hold at least 7 bytes.
        /// </summary>
        private bool IsNTFSSignatureFound(byte[] dataBuffer)
        {
            bool blnResult = false;

            if (
                (dataBuffer[3] == 0x4E && dataBuffer[4] == 0x54 && dataBuffer[5] == 0x46 && dataBuffer[6] == 0x53))
                blnResult = true;

            return blnResult;
        }

        /// <summary>
        /// Compares bytes 82 to 86, where a FAT32 boot sector keeps its file-system type label;
        /// callers pass buffers of BootSectorSize bytes.
        /// </summary>
        private bool IsFAT32SignatureFound(byte[] dataBuffer)
        {
            bool blnResult = false;

            if (
                (dataBuffer[82] == 0x46 && dataBuffer[83] == 0x41 && dataBuffer[84] == 0x54 && dataBuffer[85] == 0x33 && dataBuffer[86] == 0x32))
                blnResult = true;

            return blnResult;
        }

        /// <summary>
        /// Same kind of test at bytes 54 to 58, where a FAT16 boot sector keeps its type label.
        /// </summary>
        private bool IsFAT16SignatureFound(byte[] dataBuffer)
        {
            bool blnResult = false;

            if (
                (dataBuffer[54] == 0x46 && dataBuffer[55] == 0x41 && dataBuffer[56] == 0x54 && dataBuffer[57] == 0x31 && dataBuffer[58] == 0x36))
                blnResult = true;

            return blnResult;
        }

        /// <summary>
        /// Compares the first eight bytes of sector 1, where a GPT header begins, with the header
        /// signature; the buffer must reach byte 519.
        /// </summary>
        private bool IsGPTHeaderFound(byte[] dataBuffer)
        {
            bool blnResult = false;

            if (
                (dataBuffer[512] == 0x45 && dataBuffer[513] == 0x46 && dataBuffer[514] == 0x49 && dataBuffer[515] == 0x20 && dataBuffer[516] == 0x50 && dataBuffer[517] == 0x41 && dataBuffer[518] == 0x52 && dataBuffer[519] == 0x54))
                blnResult = true;

            return blnResult;
        }

        /// <summary>
        /// False only when the entry's first 16 bytes, its partition type GUID, are all zero, which
        /// marks an unused entry. GetGPTEntries stops at the first such entry.
        /// </summary>
        private bool IsValidGPTPartition(byte[] dataBuffer, int startIndex)
        {
            bool blnResult = true;

            if (dataBuffer[startIndex] == 0x00
                &&
                dataBuffer[startIndex + 1] == 0x00
                &&
                dataBuffer[startIndex + 2] == 0x00
                &&
                dataBuffer[startIndex + 3] == 0x00
                &&
                dataBuffer[startIndex + 4] == 0x00
                &&
                dataBuffer[startIndex + 5] == 0x00
                &&
                dataBuffer[startIndex + 6] == 0x00
                &&
                dataBuffer[startIndex + 7] == 0x00
                &&
                dataBuffer[startIndex + 8] == 0x00
                &&
                dataBuffer[startIndex + 9] == 0x00
                &&
                dataBuffer[startIndex + 10] == 0x00
                &&
                dataBuffer[startIndex + 11] == 0x00
                &&
                dataBuffer[startIndex + 12] == 0x00
                &&
                dataBuffer[startIndex + 13] == 0x00
                &&
                dataBuffer[startIndex + 14] == 0x00
                &&
                dataBuffer[startIndex + 15] == 0x00)
            {
                blnResult = false;
            }

            return blnResult;
        }

        /// <summary>
        /// Two enum members count as extended. Both are followed as containers and then removed
        /// from the final table.
        /// </summary>
        private bool IsPartitionTypeExtended(TORTEZA.FileSystemItems.FileSystemType type)
        {
            bool blnResult = false;

            if (type == TORTEZA.FileSystemItems.FileSystemType.EXTEND_MODE || type == TORTEZA.FileSystemItems.FileSystemType.Extended)
            {
                blnResult = true;
            }

            return blnResult;
        }

        /// <summary>
        /// Builds a table from the four primary MBR entries of dataBuffer, without following
        /// extended partitions. It returns null when the boot signature is missing, when the first
        /// entry is a GPT protective one, or when no entry has a non-zero type byte. Otherwise it
        /// reads the first partitionCount entries in order from byte 446, and
        /// ReadPartialInformation then creates their readers.
        /// </summary>
        private TORTEZA.FileSystemItems.PartitionInfo[] GetPartitionTable(ref byte[] dataBuffer, out Dictionary<string, IFileSystemReader> fileSystemReaders)
        {
            TORTEZA.FileSystemItems.PartitionInfo[] partitionTable = null;

            fileSystemReaders = null;

            bool blnResult = this.IsBootSignatureFound(ref dataBuffer);

            //Application SHOULD not consider a Partition Table Entry valid if the Partition length field is zero. 
            //Additionally, Master Boot Record signature (0x55AA) is still required in sectors containing a protective MBR

            if (blnResult && !this.IsGPTFound(ref dataBuffer))
            {
                short partitionCount = this.GetPartitionCount(ref dataBuffer);

                if (partitionCount > 0)
                {
                    partitionTable = new TORTEZA.FileSystemItems.PartitionInfo[partitionCount];

                    short index = 0;

                    int indexPartitionInfo = 0x1BE;// 446 actual partition data starting offset

                    for (; index < partitionCount; index++)
                    {
                        partitionTable[index] = new TORTEZA.FileSystemItems.PartitionInfo();

                        // Each pass advances 1 + 3 + 1 + 3 + 4 + 4 = 16 bytes, one entry. The
                        // first entry's type is at 450, its start at 454 and its count at 458, and
                        // the next entry's type is at 466.
                        indexPartitionInfo = indexPartitionInfo + 1;//Skipping boot indicator

                        //Skipping cloud indicator
                        indexPartitionInfo = indexPartitionInfo + 3;

                        //Partition FileSystemType
                        partitionTable[index].FileSystemType = (TORTEZA.FileSystemItems.FileSystemType)dataBuffer[indexPartitionInfo];

                        indexPartitionInfo = indexPartitionInfo + 1;

                        //Skipping cloud indicator
                        indexPartitionInfo = indexPartitionInfo + 3;

                        //Starting in sectors = offset/512
                        partitionTable[index].OffsetInSectors = BitConverter.ToUInt32(dataBuffer, indexPartitionInfo);
                        indexPartitionInfo = indexPartitionInfo + 4;

                        partitionTable[index].Offset = partitionTable[index].OffsetInSectors * SectorSize;

                        //Partition length in sectors
                        partitionTable[index].TotalSpace = BitConverter.ToUInt32(dataBuffer, indexPartitionInfo) * SectorSize;
                        indexPartitionInfo = indexPartitionInfo + 4;
                    }

                    //
                    //Read partial volume information
                    //
                    blnResult = ReadPartialInformation(ref partitionTable, out fileSystemReaders);
                }
            }
            return partitionTable;
        }

        /// <summary>
        /// Gives every entry a PartitionID built from ReaderID and the offset as text. Each
        /// non-extended NTFS, FAT32, FAT32_LBA or FAT16 entry also gets a new GUID as its ReaderId,
        /// a reader of the matching type, and a dictionary slot under that GUID; the reader fills
        /// in details through GetPartitionInformation. Every non-extended entry, supported or not,
        /// is relabelled DefaultPartitionLabel plus its 1-based position, so the third entry gets
        /// the label followed by 3. Returns true whenever the table has entries.
        /// </summary>
        private bool ReadPartialInformation(ref TORTEZA.FileSystemItems.PartitionInfo[] partitionTable, out Dictionary<string, IFileSystemReader> fileSystemReaders)
        {
            bool blnResult = false;

            fileSystemReaders = null;

            if (partitionTable != null && partitionTable.Length > 0)
            {
                if (fileSystemReaders == null)
                {
                    fileSystemReaders = new Dictionary<string, IFileSystemReader>();
                }

                for (int i = 0; i < partitionTable.Length; i++)
                {
                    partitionTable[i].PartitionID = new TORTEZA.FileSystemItems.PartitionId(this.ReaderID, partitionTable[i].Offset.ToString());

                    if (!this.IsPartitionTypeExtended(partitionTable[i].FileSystemType))
                    {
                        if (TORTEZA.FileSystemItems.FileSystemType.NTFS == partitionTable[i].FileSystemType)
                        {
                            partitionTable[i].PartitionID.ReaderId = System.Guid.NewGuid().ToString();

                            //
                            //NTFS Files for readers
                            //
                            NTFSReader ntfsReader = new NTFSReader(this, partitionTable[i]);
                            ntfsReader.GetPartitionInformation(ref partitionTable[i]);

                            fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, ntfsReader);
                        }
                        else if (TORTEZA.FileSystemItems.FileSystemType.FAT32 == partitionTable[i].FileSystemType || TORTEZA.FileSystemItems.FileSystemType.FAT32_LBA == partitionTable[i].FileSystemType)
                        {
                            partitionTable[i].PartitionID.ReaderId = System.Guid.NewGuid().ToString();

                            //
                            //FAT32 Files for readers
                            //
                            FAT32Reader fat32Reader = new FAT32Reader(this, partitionTable[i]);
                            fat32Reader.GetPartitionInformation(ref partitionTable[i]);

                            fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, fat32Reader);
                        }
                        else if (TORTEZA.FileSystemItems.FileSystemType.FAT16 == partitionTable[i].FileSystemType)
                        {
                            partitionTable[i].PartitionID.ReaderId = System.Guid.NewGuid().ToString();

                            //
                            //FAT16 Files for readers
                            //
                            FAT16Reader fat16Reader = new FAT16Reader(this, partitionTable[i]);
                            fat16Reader.GetPartitionInformation(ref partitionTable[i]);

                            fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, fat16Reader);
                        }

                        //Add default label
                        partitionTable[i].PartitionLabel = $"{(Common.DefaultPartitionLabel)}{(i + 1)}";
                    }
                }

                blnResult = true;
            }

            return blnResult;
        }

        /// <summary>
        /// Counts entries whose type byte, at 450, 466, 482 or 498, is non-zero. The count is 0 to
        /// 4 and does not record which slots are used. A buffer shorter than BootSectorSize counts
        /// 0.
        /// </summary>
        private short GetPartitionCount(ref byte[] buffer)
        {
            short partitionCount = 0;

            //Master Boot Record (MBR) is 512 bytes in size 

            //Each partition table entry is 16 bytes in size and contains the following 

            //    Offset  Description
            //    0x08    LBA of partition start, 512-bytes byte sectors

            //MBR Should have a signature like 0x55 0xAA ending 510 & 511 bytes in sector 0. 
            //An MBR may also end in 0xAA55. 

            //An MBR should have 1 or more partition records in the partition table starting at byte offset 0x01BE. 
            //In the first 16 bytes of the partition table entry at 0x01BE is the first partion record. 

            //The partition record starting at byte 0x01CE is the second partion record if it exists. 

            //The partition record starting at byte 0x01DE is the third partion record if it exists. 

            //The partition record starting at byte 0x01EE is the fourth partion record if it exists. 

            //One partition record with the Partition Type GUID of 0xEE and Partition signature 0xAA55 must be present.
            //Remaining 3 if any will be Reserved by UEFI Spec

            //Master Boot Record (MBR) partition types

            //    https://docs.microsoft.com/en-us/windows/desktop/FileIO/master-boot-record

            if (buffer != null && buffer.Length >= Common.BootSectorSize)
            {
                //fisrt entry partition data availability flag
                if (buffer[0x1C2] != 0)
                {
                    partitionCount = (short)(partitionCount + 1);
                }

                //second entry partition data availability flag
                if (buffer[466] != 0)
                {
                    partitionCount = (short)(partitionCount + 1);
                }

                //Third entry partition data availability flag
                if (buffer[482] != 0)
                {
                    partitionCount = (short)(partitionCount + 1);
                }

                //Fourth entry partition data availability flag
                if (buffer[498] != 0)
                {
                    partitionCount = (short)(partitionCount + 1);
                }
            }

            return partitionCount;
        }

        /// <summary>
        /// True when the first entry's type byte at 450 is 0xEE, the protective type of a GPT disk.
        /// </summary>
        private bool IsGPTFound(ref byte[] dataBuffer)
        {
            bool blnResult = false;

            if (dataBuffer != null && dataBuffer.Length >= Common.BootSectorSize)
            {
                if (dataBuffer[0x1C2] == 0xEE)
                {
                    blnResult = true;
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Raises ePartitionFound for each entry in table order. Returns true when the table has at
        /// least one entry, whether or not anything is subscribed.
        /// </summary>
        private bool RaisePartitionFoundEvents(TORTEZA.FileSystemItems.PartitionInfo[] partitionTable)
        {
            bool blnResult = false;

            //Raise all partition events first
            if (partitionTable != null)
            {
                for (int i = 0; i < partitionTable.Length; i++)
                {
                    if (this.ePartitionFound != null)
                        this.ePartitionFound(partitionTable[i]);

                    blnResult = true;
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Loads the file through the NTFS reader into the shared SysFileIOMonitor singleton, then
        /// returns all of the file's data in one buffer. Resident data is copied out of the file's
        /// MFT record, read from the disk; other data comes from GetDataBufferFromNonResidentData.
        /// Returns the byte count, or -1 when a read fails or the resident data would run past the
        /// record. p_intSize is not consulted.
        /// </summary>
        private int ReadFromNTFS(IFileSystemReader currentFileSystemReader, TORTEZA.FileSystemItems.FileID p_objFileID, out byte[] p_btBuffer, int p_intSize)
        {
            bool blnResult = true;

            int bytesRead = -1;

            p_btBuffer = null;

            NTFSReader currentNTFSReader = currentFileSystemReader as NTFSReader;

            SysFileIOMonitor objSysFileIOMonitor = SysFileIOMonitor.Instance();
        
            //
            // get the file to extract
            //

            objSysFileIOMonitor.CurrentSysFile = currentNTFSReader.GetFile(p_objFileID);
            // The monitor is a singleton, so these two assignments are shared state that the next
            // read replaces; its non-resident read works from them.
            objSysFileIOMonitor.VHDReaderInstance = this;

            //
            //Check attribute to retrieve data
            //
            if (objSysFileIOMonitor.CurrentSysFile.IsDataResident)
            {
                //
                // Checking if the file resides on MFT Zone or not, if it does it will
                // work fine else it has to check Boot Block Allocation Table to find
                // the correct offset of it
                //

                long actualFileSize = objSysFileIOMonitor.CurrentSysFile.ActualSize;

                long fileNodeNumber = objSysFileIOMonitor.CurrentSysFile.FileID.FileNodeNumber;

                long diskOffsetToFileSystemMFT = currentNTFSReader.MFTStartOffset;

                // Records are Common.MFTRecordSize bytes each and are indexed by node number.
                // Example: an MFTStartOffset of 4194304, node 40 and 1024-byte records put the
                // record at 4194304 + 40960 = 4235264.
                long diskOffsetToMFTRecord = diskOffsetToFileSystemMFT + fileNodeNumber * Common.MFTRecordSize;

                // Convert.ToInt32 takes from VMReaderStream the start of the resident data inside
                // the record.
                long readOffsetFileData = Convert.ToInt32(objSysFileIOMonitor.CurrentSysFile.VMReaderStream);

                byte[] mftRecord = null;

                blnResult = this.GetDataBufferFromDiskOffset(diskOffsetToMFTRecord, out mftRecord, Common.MFTRecordSize);

                // The guard keeps the later Array.Copy inside the record.
                if (blnResult && readOffsetFileData + actualFileSize <= mftRecord.Length)
                {
                    //
                    // The last 2 bytes of each sector of the record are kept in the update sequence array
                    //
                    int updateSequenceOffset = BitConverter.ToUInt16(mftRecord, 0x04);
                    // NTFS replaces the last two bytes of each 512-byte sector of a record with
                    // the update sequence number. The original bytes are kept in the update
                    // sequence array after that number, and the loop below puts them back before
                    // any data is copied.
                    int updateSequenceCount = BitConverter.ToUInt16(mftRecord, 0x06);

                    // Array entry i restores the last two bytes of sector i. Example: with the
                    // array at 48, i = 1 copies bytes 50–51 to 510–511, and i = 2 copies bytes
                    // 52–53 to 1022–1023. The bound keeps writes inside the record.
                    for (int i = 1; i < updateSequenceCount && i * VHDReader.SectorSize <= mftRecord.Length; i++)
                    {
                        mftRecord[i * VHDReader.SectorSize - 2] = mftRecord[updateSequenceOffset + 2 * i];
                        mftRecord[i * VHDReader.SectorSize - 1] = mftRecord[updateSequenceOffset + 2 * i + 1];
                    }

                    p_btBuffer = new byte[actualFileSize];

                    Array.Copy(mftRecord, readOffsetFileData, p_btBuffer, 0, actualFileSize);

                    bytesRead = p_btBuffer.Length;
                }
            }
            else
            {
                blnResult = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objSysFileIOMonitor.CurrentSysFile, out p_btBuffer);

                if (blnResult)
                    bytesRead = p_btBuffer.Length;
            }

            return bytesRead;
        }

        /// <summary>
        /// FAT32 data is read only through the non-resident path; when the file reports resident
        /// data, the method returns -1 with a null buffer.
        /// </summary>
        private int ReadFromFAT32(IFileSystemReader currentFileSystemReader, TORTEZA.FileSystemItems.FileID p_objFileID, out byte[] p_btBuffer, int p_intSize)
        {
            bool blnResult = true;

            int bytesRead = -1;

            p_btBuffer = null;

            SysFileIOMonitor objSysFileIOMonitor = SysFileIOMonitor.Instance();
            
            //
            // get the file to extract
            //

            objSysFileIOMonitor.CurrentSysFile = (currentFileSystemReader as FAT32Reader).GetFile(p_objFileID);

            objSysFileIOMonitor.VHDReaderInstance = this;

            //
            //Check attribute to retrieve data
            //
            if (!objSysFileIOMonitor.CurrentSysFile.IsDataResident)
            {
                blnResult = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objSysFileIOMonitor.CurrentSysFile, out p_btBuffer);

                if (blnResult)
                    bytesRead = p_btBuffer.Length;
            }

            return bytesRead;
        }

        /// <summary>
        /// Same as ReadFromFAT32, for a FAT16 reader.
        /// </summary>
        private int ReadFromFAT16(IFileSystemReader currentFileSystemReader, TORTEZA.FileSystemItems.FileID p_objFileID, out byte[] p_btBuffer, int p_intSize)
        {
            bool blnResult = true;

            int bytesRead = -1;

            p_btBuffer = null;

            SysFileIOMonitor objSysFileIOMonitor = SysFileIOMonitor.Instance();
            
            //
            // get the file to extract
            //

            objSysFileIOMonitor.CurrentSysFile = (currentFileSystemReader as FAT16Reader).GetFile(p_objFileID);

            objSysFileIOMonitor.VHDReaderInstance = this;

            //
            //Check attribute to retrieve data
            //
            if (!objSysFileIOMonitor.CurrentSysFile.IsDataResident)
            {
                blnResult = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objSysFileIOMonitor.CurrentSysFile, out p_btBuffer);

                if (blnResult)
                    bytesRead = p_btBuffer.Length;
            }

            return bytesRead;
        }

        /// <summary>
        /// Raises eUpdatePercent only for values from 0 to 100 that are above the static
        /// CurrentPercentage, which then takes the new value. Repeats and drops are therefore
        /// swallowed until something resets it. Example: 10, 10, 5, 20 raises 10 and 20. Always
        /// returns true.
        /// </summary>
        public bool RaisePercentageEvent(int percentage)
        {
            bool success = true;

            if (percentage >= 0 && percentage <= 100)
            {
                if (CurrentPercentage < percentage)
                {
                    CurrentPercentage = percentage;

                    if (this.eUpdatePercent != null) this.eUpdatePercent(percentage);
                }
            }

            return success;
        }

        /// <summary>
        /// True when the buffer holds at least BootSectorSize bytes and bytes 510 and 511 are 0x55
        /// and 0xAA; a null or short buffer gives false. The buffer is passed by ref but not
        /// changed.
        /// </summary>
        public bool IsBootSignatureFound(ref byte[] dataBuffer)
        {
            bool blnResult = false;

            if (dataBuffer != null && dataBuffer.Length >= Common.BootSectorSize && dataBuffer[511] == 0xAA && dataBuffer[510] == 0x55)
            {
                blnResult = true;
            }

            return blnResult;
        }

        /// <summary>
        /// Block number of a byte offset on the virtual disk. Example: with 2097152-byte blocks,
        /// offset 5000000 is 2.38 blocks, so block 2. _blockSize must be non-zero, which
        /// GetDataBufferFromDiskOffset checks first.
        /// </summary>
        public int GetBATIndex(long diskOffset)
        {
            int batIndex = (int)Math.Floor((double)diskOffset / this._blockSize);

            return batIndex;
        }
        #endregion

        #region Public Method

        /// <summary>
        /// Return chuck ratio or -1 if error
        /// </summary>
        /// <returns></returns>
        public int GetChunckRatio()
        {
            return _chunkRatio;
        }

        /// <summary>
        /// Raw diskoffset to read from actual sector, 
        /// Based on type, starting offset will vary for BAT table/type
        /// <para>2 Fixed</para>
        /// <para>3 Dynamic</para>
        /// </summary>
        /// <param name="diskOffset"></param>
        /// <param name="dataBuffer"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public bool GetDataBufferFromDiskOffset(long diskOffset, out byte[] dataBuffer, int size)
        {
            // Reads size bytes at a virtual disk offset. For fixed images the same offset is read
            // from the file. For dynamic images it first checks the BAT, the block size and the
            // arguments, and that the blocks of the first and last byte are inside the table. It
            // then copies block by block: an allocated block is at its BAT entry × SectorSize +
            // footer DataOffset, plus the position inside the block, and unallocated blocks stay
            // zero. Any other type returns false and a null buffer.
            bool blnResult = false;
            long physicalOffset = -1;
            int l_intSectorOffsetInBAT = -1;

            dataBuffer = null;

            if (this.CurrentVHDType == Core.VHDTypeEnum.Dynamic)
            {
                if (_blockAllocationTable == null || this._blockSize == 0 || diskOffset < 0 || size < 0)
                    return blnResult;

                int batIndex = this.GetBATIndex(diskOffset);

                // Checking the last byte's block keeps a read from running past the table. With
                // size 0 the last byte is diskOffset − 1. At offset 0 that gives block -1, which
                // passes; the loop then does not run, and an empty buffer comes back with true.
                if (batIndex >= _blockAllocationTable.Length || batIndex < 0 || this.GetBATIndex(diskOffset + size - 1) >= _blockAllocationTable.Length)
                    return blnResult;

                //
                // Read block by block: each block lies elsewhere in the image file, and an unallocated one reads as zeros
                //
                byte[] l_btBuffer = new byte[size];
                int l_intRead = 0;
                blnResult = true;

                while (blnResult && l_intRead < size)
                {
                    batIndex = this.GetBATIndex(diskOffset + l_intRead);
                    // This is a byte position inside the block. Example: with 2097152-byte blocks,
                    // offset 2097000 and size 512 read 152 bytes at position 2097000 of block 0,
                    // then 360 bytes at position 0 of block 1.
                    l_intSectorOffsetInBAT = (int)((diskOffset + l_intRead) % this._blockSize);
                    int l_intReadPart = (int)Math.Min(this._blockSize - l_intSectorOffsetInBAT, size - l_intRead);

                    // An unallocated block is not read, so its part of l_btBuffer keeps the zeros
                    // the array was created with.
                    if (_blockAllocationTable[batIndex] != VHDReader.UnallocatedBlock)
                    {
                        physicalOffset = (_blockAllocationTable[batIndex] * (long)SectorSize) + _vhdFooter.Value.DataOffset;

                        blnResult = this.SysReaderInstance.Read(out dataBuffer, physicalOffset + l_intSectorOffsetInBAT, l_intReadPart);
                        Array.Copy(dataBuffer, 0, l_btBuffer, l_intRead, dataBuffer.Length);
                    }

                    l_intRead += l_intReadPart;
                }

                dataBuffer = l_btBuffer;
            }
            else if (this.CurrentVHDType == Core.VHDTypeEnum.Fixed)
            {
                blnResult = this.SysReaderInstance.Read(out dataBuffer, diskOffset, size);
            }

            return blnResult;
        }

        /// <summary>
        /// Reads a VHD data run from the image file; a run in an unallocated block (offset -1) reads as zeros.
        /// </summary>
        /// <param name="vhdOffset"></param>
        /// <param name="dataBuffer"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public bool ReadVHDDataRun(long vhdOffset, out byte[] dataBuffer, int size)
        {
            // Offsets here are image-file offsets, not virtual disk offsets, so the BAT is not
            // consulted. A run at -1 lies in an unallocated block and comes back as size zero
            // bytes without a file read.
            if (vhdOffset == -1)
            {
                dataBuffer = new byte[size];

                return true;
            }

            return this.SysReaderInstance.Read(out dataBuffer, vhdOffset, size);
        }
        #endregion

        #region IStorageReader Members

        /// <summary>
        /// Kept in the storage parameters. Open reads it once, in the constructor, so setting it
        /// later does not reopen anything.
        /// </summary>
        public string FilePath
        {
            get
            {
                return _objStorageParams.FileSystemReaderParams.DriveFilePath;
            }

            set
            {
                _objStorageParams.FileSystemReaderParams.DriveFilePath = value;
            }
        }

        /// <summary>
        /// Returns the array built at construction, not a copy; null when no partitions were found.
        /// </summary>
        public TORTEZA.FileSystemItems.PartitionInfo[] GetPartitions()
        {
            return _partitionTable;
        }

        /// <summary>
        /// Routes each FileID to the reader stored under its ParentFolderID.PartitionID.ReaderId
        /// and collects the files in input order. An id that is not a key throws
        /// KeyNotFoundException, and readers of other types add nothing. Returns null for null or
        /// empty input, or when nothing was collected.
        /// </summary>
        public TORTEZA.FileSystemItems.SysFile[] GetFiles(TORTEZA.FileSystemItems.FileID[] p_objFileIDs)
        {
            List<TORTEZA.FileSystemItems.SysFile> sysFileList = null;

            if (p_objFileIDs != null && p_objFileIDs.Length > 0)
            {
                sysFileList = new List<TORTEZA.FileSystemItems.SysFile>();

                IFileSystemReader currentFileSystemReader;

                foreach (TORTEZA.FileSystemItems.FileID objFileID in p_objFileIDs)
                {
                    //
                    //Read File/Folder details using CTK
                    //
                    currentFileSystemReader = _fileSystemReaders[objFileID.ParentFolderID.PartitionID.ReaderId];

                    if (currentFileSystemReader is NTFSReader)
                    {
                        sysFileList.Add((currentFileSystemReader as NTFSReader).GetFile(objFileID));
                    }
                    else if (currentFileSystemReader is FAT32Reader)
                    {
                        sysFileList.Add((currentFileSystemReader as FAT32Reader).GetFile(objFileID));
                    }
                    else if (currentFileSystemReader is FAT16Reader)
                    {
                        sysFileList.Add((currentFileSystemReader as FAT16Reader).GetFile(objFileID));
                    }
                }

                if (sysFileList != null && sysFileList.Count > 0)
                    return sysFileList.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Asks the partition's reader for the folder's objects only when that reader's ReaderID
        /// equals the folder ID's ReaderID, ignoring case; the returned objects are not used here.
        /// Always returns true, and resets the static progress value.
        /// </summary>
        public bool GetFolderFiles(TORTEZA.FileSystemItems.FolderID p_objFolderID)
        {
            bool blnResult = true;

            IFileSystemReader currentFileSystemReader = null;

            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                //
                //Read File/Folder details using CTK
                //
                currentFileSystemReader = _fileSystemReaders[p_objFolderID.PartitionID.ReaderId];

                if (currentFileSystemReader != null && string.Compare(currentFileSystemReader.ReaderID, p_objFolderID.ReaderID, true) == 0)
                {
                    currentFileSystemReader.GetFolderObjects(p_objFolderID);
                }
            }

            CurrentPercentage = 0;

            return blnResult;
        }

        /// <summary>
        /// Dispatches to the partition's reader by type and returns its byte count, or -1 when the
        /// reader matches none of the three types. Offset 0 first resets the monitor's current
        /// operation; other offsets leave it as an earlier read left it. The buffer holds whatever
        /// the type-specific method returned, regardless of p_intSize.
        /// </summary>
        public int Read(TORTEZA.FileSystemItems.FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            int bytesRead = -1;

            p_btBuffer = null;

            IFileSystemReader currentFileSystemReader = _fileSystemReaders[p_objFileID.ParentFolderID.PartitionID.ReaderId];

            //
            // A read at offset 0 starts the file anew, whatever an earlier read left unfinished
            //
            if (p_lngOffset == 0)
            {
                SysFileIOMonitor.Instance().CurrentSysFileOperation = SysFileIOMonitor.SysFileOperation.None;
            }

            if (currentFileSystemReader is NTFSReader)
            {
                bytesRead = this.ReadFromNTFS(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize);
            }
            else if (currentFileSystemReader is FAT32Reader)
            {
                bytesRead = this.ReadFromFAT32(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize);
            }
            else if (currentFileSystemReader is FAT16Reader)
            {
                bytesRead = this.ReadFromFAT16(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize);
            }

            return bytesRead;
        }

        public string ReaderID { 
            get => _readerId; 

            set => _readerId = value; 
        }

        /// <summary>
        /// Runs a full scan. StopScan first detaches handlers left from an earlier scan, so they
        /// are not attached twice, and its stop flag is cleared at once. The temp directory is
        /// created and every partition is announced. Each file-system reader is then subscribed and
        /// scanned in turn, with progress 0 before and 100 after. A StopScan from another thread
        /// sets the volatile flag and skips the remaining partitions. Returns false when there are
        /// no readers.
        /// </summary>
        public bool Scan(TORTEZA.FileSystemItems.FSReaderScanParams p_objScanParams)
        {
            StopScan();

            _isStopScan = false;

            CurrentPercentage = 0;

            bool blnResult = true;

            _stopWatch.Reset();
            _stopWatch.Start();

            if (p_objScanParams != null)
            {
                // A null parameter object keeps the temp path from an earlier scan.
                _tempStoragePath = p_objScanParams.TmpStoragePath;
            }

            CreateTemporaryStoragePath(GetTemporaryStoragePath());

            RaisePartitionFoundEvents(this._partitionTable);

            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                foreach (TORTEZA.FileSystemReader.IFileSystemReader fileSystemReader in _fileSystemReaders.Values)
                {
                    if (_isStopScan) break;

                    if (this.eUpdatePercent != null) this.eUpdatePercent(0);

                    fileSystemReader.eFileFoundEvent += new DelFileFound(this.FileSystemReader_eFileFoundEvent);
                    fileSystemReader.eFolderFoundEvent += new DelFolderFound(this.FileSystemReader_eFolderFoundEvent);
                    fileSystemReader.eUpdatePercent += new UpdatePercent(FileSystemReader_eUpdatePercent);

                    fileSystemReader.NormalScan(p_objScanParams);

                    if (this.eUpdatePercent != null) this.eUpdatePercent(100);
                }
            }
            else
            {
                blnResult = false;
            }

            CurrentPercentage = 0;

            _stopWatch.Stop();
            
            // Logs the elapsed time in whole seconds through the Error level.
            Logger.Error($"{FilePath} file scan in {_stopWatch.ElapsedMilliseconds / 1000} seconds...");

            return blnResult;
        }

        /// <summary>
        /// Forwards a folder found by a file-system reader to this reader's eFolderFound
        /// subscribers.
        /// </summary>
        public void FileSystemReader_eFolderFoundEvent(TORTEZA.FileSystemItems.SysFolder objFolder)
        {
            if (this.eFolderFound != null)
                this.eFolderFound(objFolder);
        }

        /// <summary>
        /// Forwards file events except while Search runs, so during a search only the matches that
        /// Search raises itself reach eFileFound.
        /// </summary>
        public void FileSystemReader_eFileFoundEvent(TORTEZA.FileSystemItems.SysFile objFile)
        {
            if (this.eFileFound != null && !this._isSearching)
                this.eFileFound(objFile);
        }

        /// <summary>
        /// Passes progress straight through, without the upward-only check of RaisePercentageEvent.
        /// </summary>
        private void FileSystemReader_eUpdatePercent(int Percent)
        {
            if (this.eUpdatePercent != null) this.eUpdatePercent(Percent);
        }

        /// <summary>
        /// Raises eFileFound for files in the given folders that pass the date and name filters. It
        /// runs only when the parameters and folders are set and From is neither DateTime.MinValue
        /// nor DateTime.MaxValue. Each folder's reader is found by its ReaderID, or else by
        /// matching its partition offset. Only items whose exact type is SysFile or EDBFile are
        /// tested, and exceptions for an item or a folder are logged while the loop goes on.
        /// Meanwhile _isSearching mutes the readers' own file events.
        /// </summary>
        public void Search(TORTEZA.FileSystemItems.SearchReaderParams p_objSearchReaderParams)
        {
            List<object> folderList = null;

            object[] objFolderItems = null;

            DateTime dateTime = DateTime.MinValue;

            TORTEZA.FileSystemItems.SysFile file = null;

            TORTEZA.FileSystemItems.EDBFile edbFile = null;

            TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader;

            this._isSearching = true;

            if (p_objSearchReaderParams != null && p_objSearchReaderParams.FoldersToSearch != null && !p_objSearchReaderParams.From.Equals(DateTime.MinValue) && !p_objSearchReaderParams.From.Equals(DateTime.MaxValue))
            {
                //
                //Read File/Folder details using CTK
                //
                try
                {
                    folderList = p_objSearchReaderParams.FoldersToSearch;

                    foreach (TORTEZA.FileSystemItems.SysFolder objFolder in folderList)
                    {
                        try
                        {
                            //
                            //Iterate all sub folders from searchparams
                            //
                            currentFileSystemReader = GetFileSystemReaderFrom(objFolder.FolderID.ReaderID);

                            if (currentFileSystemReader != null)
                            {
                                objFolderItems = currentFileSystemReader.GetFolderObjects(objFolder.FolderID);
                            }
                            else if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                            {
                                currentFileSystemReader = null;

                                // Fallback when the folder's ReaderID is not a key: the first
                                // reader whose PartitionOffset equals the folder's
                                // PartitionIdOrOffset is used.
                                foreach (string readerID in _fileSystemReaders.Keys)
                                {
                                    //Check the right partition to search in via it's offset
                                    if (_fileSystemReaders[readerID].PartitionOffset == objFolder.FolderID.PartitionID.PartitionIdOrOffset)
                                    {
                                        currentFileSystemReader = _fileSystemReaders[readerID];

                                        break;
                                    }
                                }

                                objFolderItems = currentFileSystemReader.GetFolderObjects(objFolder.FolderID);
                            }

                            if (objFolderItems != null && objFolderItems.Length > 0)
                            {
                                foreach (var item in objFolderItems)
                                {
                                    try
                                    {
                                        if (item != null && item.GetType() == typeof(TORTEZA.FileSystemItems.SysFile))
                                        {
                                            file = (TORTEZA.FileSystemItems.SysFile)item;

                                            // Filter types are compared by enum name. For the
                                            // created, modified or accessed filters the chosen
                                            // date must lie between From and To inclusive. The
                                            // name must then contain TextToSearch, ignoring case,
                                            // unless TextToSearch is empty. For
                                            // CreateOrModifiedOrAccessDate no date is checked, and
                                            // a non-empty TextToSearch must match.
                                            if (!p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.CreateOrModifiedOrAccessDate)))
                                            {
                                                if (p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.CreatedDate)))
                                                {
                                                    dateTime = file.Created;
                                                }
                                                else if (p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.ModifiedDate)))
                                                {
                                                    dateTime = file.Modified;
                                                }
                                                else if (p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.AccessedDate)))
                                                {
                                                    dateTime = file.LastAccess;
                                                }

                                                if (dateTime >= p_objSearchReaderParams.From && dateTime <= p_objSearchReaderParams.To)
                                                {
                                                    if (!string.IsNullOrEmpty(file.Name) && !string.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) && file.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()))
                                                    {
                                                        if (this.eFileFound != null)
                                                            this.eFileFound(file);
                                                    }
                                                    else if (string.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) && this.eFileFound != null)
                                                    {
                                                        this.eFileFound(file);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (!string.IsNullOrEmpty(file.Name) && !string.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) && file.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()) && this.eFileFound != null)
                                                    this.eFileFound(file);
                                            }
                                        }
                                        else if (item != null && item.GetType() == typeof(TORTEZA.FileSystemItems.EDBFile))
                                        {
                                            edbFile = (TORTEZA.FileSystemItems.EDBFile)item;

                                            // EDB files go through the same date and name rules as
                                            // SysFile items above.
                                            if (!p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.CreateOrModifiedOrAccessDate)))
                                            {
                                                if (p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.CreatedDate)))
                                                {
                                                    dateTime = edbFile.Created;
                                                }
                                                else if (p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.ModifiedDate)))
                                                {
                                                    dateTime = edbFile.Modified;
                                                }
                                                else if (p_objSearchReaderParams.FilterType.ToString().Equals(Enum.GetName(typeof(TORTEZA.FileSystemItems.SearchFilterType), TORTEZA.FileSystemItems.SearchFilterType.AccessedDate)))
                                                {
                                                    dateTime = edbFile.LastAccess;
                                                }

                                                if (dateTime >= p_objSearchReaderParams.From && dateTime <= p_objSearchReaderParams.To)
                                                {
                                                    if (!string.IsNullOrEmpty(edbFile.Name) && !string.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) && edbFile.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()))
                                                    {
                                                        if (this.eFileFound != null)
                                                            this.eFileFound(edbFile);
                                                    }
                                                    else if (string.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) && this.eFileFound != null)
                                                    {
                                                        this.eFileFound(edbFile);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (!string.IsNullOrEmpty(edbFile.Name) && !string.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) && edbFile.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()) && this.eFileFound != null)
                                                    this.eFileFound(edbFile);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error($"Exception iterating File Collection..!!!");
                                        Logger.Error(ex.Message);
                                        Logger.Error(ex.StackTrace);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Exception iterating Folder Collection..!!!");
                            Logger.Error(ex.Message);
                            Logger.Error(ex.StackTrace);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                    Logger.Error(ex.StackTrace);
                }
            }

            // Exceptions inside the folder loop are caught and logged, so the flag is cleared
            // after them too, and reader file events reach eFileFound again.
            this._isSearching = false;
        }

        /// <summary>
        /// Sets the stop flag that Scan checks between partitions, then detaches this reader's
        /// handlers from every file-system reader and asks each to stop. Removing a freshly created
        /// delegate works because delegates for the same target and method compare equal.
        /// </summary>
        public void StopScan()
        {
            _isStopScan = true;

            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                foreach (string readerId in _fileSystemReaders.Keys)
                {
                    _fileSystemReaders[readerId].eFileFoundEvent -= new DelFileFound(this.FileSystemReader_eFileFoundEvent);
                    _fileSystemReaders[readerId].eFolderFoundEvent -= new DelFolderFound(this.FileSystemReader_eFolderFoundEvent);
                    _fileSystemReaders[readerId].eUpdatePercent -= new UpdatePercent(FileSystemReader_eUpdatePercent);

                    _fileSystemReaders[readerId].StopScan();
                }
            }
        }

        public event TORTEZA.Storage.FileFound eFileFound;

        public event TORTEZA.Storage.FolderFound eFolderFound;

        public event TORTEZA.Storage.PartitionFound ePartitionFound;

        public event TORTEZA.Storage.UpdateProgress eUpdatePercent;

        #endregion

        /// <summary>
        /// Runs the same cleanup as Dispose when the object is collected.
        /// </summary>
        ~VHDReader()
        {
            Dispose();
        }

        /// <summary>
        /// Resets the progress value shared by all readers, clears and drops the file-system
        /// readers, and disposes the image file reader. Later calls that use _fileSystemReaders
        /// find it null.
        /// </summary>
        public void Dispose()
        {
            CurrentPercentage = 0;
        
            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                _fileSystemReaders.Clear();

                _fileSystemReaders = null;
            }

            if(SysReaderInstance != null)
            {
                this.SysReaderInstance.Dispose();
            }
        }
    }
}
