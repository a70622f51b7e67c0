/*
 * Reads a file's non-resident content from a VHD one data run per call, through a single shared
 * monitor. The monitor keeps the operation state and the running byte count between calls. The
 * first call, in state None, reads the first run and records how much was read. Later calls, in
 * state InProgress, find the run boundary equal to that count and read the run after it. The state
 * returns to None once the file's ActualSize is covered.
 */
namespace PrinoVex.VHDStorage
{
    using TORTEZA.FileSystemItems;
    using PrinoVex.VHDStorage.Core;
    using System.Collections.Generic;

    public class SysFileIOMonitor
    {
        private static int _currentDataRunIndex;
        private static SysFileIOMonitor _instance;
        private SysFile _currentSysFile;
        private SysFileOperation _currentSysFileOperation;
        private long _totalReadCount;
        private VHDReader _vhdReaderInstance;
        private long _currentDiskOffset;

        private SysFileIOMonitor()
        {
        }

        /// <summary>
        /// Created lazily on first access. Initialize runs once, so every later caller shares the
        /// same state and reader.
        /// </summary>
        public static SysFileIOMonitor Instance()
        {
            if (_instance == null)
            {
                _instance = new SysFileIOMonitor();
                _instance.Initialize();
            }
            return _instance;
        }

        /// <summary>
        /// Returns one run's bytes per call in dataBuffer. Repeated calls with the same file give
        /// successive runs, and the reads stop when the state goes back to None.
        /// </summary>
        public bool GetDataBufferFromNonResidentData(SysFile currentFile, out byte[] dataBuffer)
        {
            bool result = false;
            dataBuffer = null;
            if (this.CurrentSysFileOperation == SysFileOperation.None)
            {
                // A fresh read always starts at the first run of the first attribute in the list.
                long vCNOffset = (currentFile.VMReaderStream as List<DataRunAttribute>)[0].VHDDataRuns[0].VCNOffset;
                long length = (currentFile.VMReaderStream as List<DataRunAttribute>)[0].VHDDataRuns[0].ClusterLength;
                // A file smaller than its first allocation is read only up to its ActualSize.
                if (length > currentFile.ActualSize)
                {
                    length = currentFile.ActualSize;
                }
                // Returns here without touching the state, so a later call starts fresh again.
                if (!IsValidReadLength(length))
                {
                    return false;
                }
                result = this.VHDReaderInstance.ReadVHDDataRun(vCNOffset, out dataBuffer, (int) length);
                // The count is reset before adding, so the -1 set by Initialize or a stale count
                // from an earlier file never carries over.
                this.TotalReadCount = 0L;
                this.TotalReadCount += dataBuffer.Length;
                // The whole file fit in the first run, so no InProgress pass is needed.
                if (this.TotalReadCount == currentFile.ActualSize)
                {
                    this.CurrentSysFileOperation = SysFileOperation.None;
                    this.TotalReadCount = 0L;
                    return result;
                }
                this.CurrentSysFileOperation = SysFileOperation.InProgress;
                return result;
            }
            // Example with ActualSize 10000 and runs of 4096: the first call reads 4096. The
            // second matches the boundary at 4096 and reads 4096, bringing the count to 8192. The
            // third matches 8192 and reads min(4096, 1808), which is 1808, and sets the state to
            // None.
            if ((this.CurrentSysFileOperation == SysFileOperation.InProgress) && (this.TotalReadCount < currentFile.ActualSize))
            {
                long runningLength = 0L;
                bool foundCurrentRun = false;
                // Summing run lengths in order rebuilds the file position, so the run that starts
                // at TotalReadCount can be found.
                foreach (DataRunAttribute attribute in currentFile.VMReaderStream as List<DataRunAttribute>)
                {
                    for (int i = 0; i < attribute.VHDDataRuns.Count; i++)
                    {
                        runningLength += attribute.VHDDataRuns[i].ClusterLength;
                        // This run ends exactly where the last read stopped. The next run is the
                        // one to read.
                        if (runningLength == this.TotalReadCount)
                        {
                            foundCurrentRun = true;
                            continue;
                        }
                        if (foundCurrentRun)
                        {
                            // Whole clusters are allocated, so the last run is capped at what
                            // remains of the file.
                            long length = System.Math.Min(attribute.VHDDataRuns[i].ClusterLength, currentFile.ActualSize - this.TotalReadCount);
                            if (!IsValidReadLength(length))
                            {
                                this.CurrentSysFileOperation = SysFileOperation.Failed;
                                return false;
                            }
                            // The state is set to None when this run reaches or passes the file's
                            // end, which ends the sequence.
                            if (runningLength >= currentFile.ActualSize)
                            {
                                this.CurrentSysFileOperation = SysFileOperation.None;
                            }
                            else
                            {
                                this.CurrentSysFileOperation = SysFileOperation.InProgress;
                            }
                            result = this.VHDReaderInstance.ReadVHDDataRun(attribute.VHDDataRuns[i].VCNOffset, out dataBuffer, (int) length);
                            // The capped length is added rather than the buffer length, so the
                            // count lands exactly on ActualSize at the end.
                            this.TotalReadCount += length;
                            return result;
                        }
                    }
                }
            }
            // This is also reached, with false and a null buffer, when no run boundary equals
            // TotalReadCount or the state is Failed.
            return result;
        }

        private static bool IsValidReadLength(long length)
        {
            // The length is later cast to int for ReadVHDDataRun, so it must fit without overflow.
            return (length >= 0L) && (length <= int.MaxValue);
        }

        private void Initialize()
        {
            this.CurrentSysFileOperation = SysFileOperation.None;
            this.CurrentSysFile = null;
            this.TotalReadCount = -1L;
        }

        public SysFileOperation CurrentSysFileOperation
        {
            get
            {
                return this._currentSysFileOperation;
            }
            set
            {
                this._currentSysFileOperation = value;
            }
        }

        public long TotalReadCount
        {
            get
            {
                return this._totalReadCount;
            }
            set
            {
                this._totalReadCount = value;
            }
        }

        public VHDReader VHDReaderInstance
        {
            get
            {
                return this._vhdReaderInstance;
            }
            set
            {
                this._vhdReaderInstance = value;
            }
        }

        public long CurrentDiskOffset
        {
            get
            {
                return this._currentDiskOffset;
            }
            private set
            {
                this._currentDiskOffset = value;
            }
        }

        public SysFile CurrentSysFile
        {
            get
            {
                return this._currentSysFile;
            }
            set
            {
                this._currentSysFile = value;
            }
        }

        public enum SysFileOperation
        {
            InProgress,
            Completed,
            Failed,
            None
        }
    }
}
