using System.IO;

namespace PrinoVex.IO
{
    public class SysReader : ISysReader, System.IDisposable
    {
        /// <summary>
        /// Stores the Target file / device name
        /// </summary>
        private string _fileName;

        /// <summary>
        /// Reference the opened Binary reader object
        /// </summary>
        private BinaryReader _binaryReader;

        /// <summary>
        /// Constructor which takes Target file / device name as input
        /// </summary>
        public SysReader(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) && !File.Exists(fileName))
            {
                throw new System.ArgumentException("File name is empty.", "fileName");
            }

            _fileName = fileName;
        }
        /// <summary>
        /// This API will be called to open the target File / Device
        /// </summary>
        public bool Open()
        {
            bool success = false;
            _binaryReader =
                new BinaryReader(new FileStream(_fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
            if (_binaryReader != null)
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// This API will be called when requires to fetch data from target File /Device
        /// </summary>
        /// <param name="dataBuffer">Buffer in which data will be filled</param>
        /// <param name="offset">Offset form where to read</param>
        /// <param name="size">Size of the data to be read</param>
        public bool Read(out byte[] dataBuffer, long offset, int size)
        {
            bool success = false;

            dataBuffer = null;

            // Read needs a successful Open first.
            if (_binaryReader == null)
            {
                throw new System.NotSupportedException("File not opend successfully.");
            }

            if (size <= 0)
            {
                throw new System.NotSupportedException("Invalid size value.");
            }

            if ((offset < 0)
                && (offset > _binaryReader.BaseStream.Length))
            {
                throw new System.NotSupportedException("Invalid offset value.");
            }

            // Each read seeks to an absolute offset, so calls do not depend on where the last read
            // stopped.
            _binaryReader.BaseStream.Position = offset;
            // ReadBytes returns a shorter array when the stream ends first. The buffer then holds
            // the bytes that were there and the call returns false. For example, 512 bytes asked
            // for at 100 bytes before the end gives 100 bytes.
            dataBuffer = _binaryReader.ReadBytes(size);

            if (dataBuffer.Length == size)
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// This API will be called to close the Open File / Device handle
        /// </summary>
        public bool Close()
        {
            bool success = false;
            // Returns false when Open was never called, so nothing is closed.
            if (_binaryReader != null)
            {
                success = true;
                _binaryReader.Close();
            }
            return success;
        }

        public void Dispose()
        {
            // Close runs first, then the reader is dropped, so any Read after Dispose throws
            // NotSupportedException.
            Close();

            _fileName = string.Empty;

            _binaryReader = null;
        }

        public string GetFileName()
        {
            return _fileName;
        }

        /// <summary>
        /// This method returns the FileLength obtained from BinaryStream object
        /// </summary>
        public long GetLength()
        {
            if (_binaryReader != null)
            {
                return _binaryReader.BaseStream.Length;
            }

            // -1 means there is no open reader. It is not a length.
            return -1;
        }
    }
}
