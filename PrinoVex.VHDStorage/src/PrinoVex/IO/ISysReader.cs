namespace PrinoVex.IO
{
    /// <summary>
    /// Reads a target file or device at absolute offsets.
    /// </summary>
    public interface ISysReader
    {
        /// <summary>
        /// Opens the target for reading.
        /// </summary>
        bool Open();

        /// <summary>
        /// Reads size bytes at offset; false when fewer bytes were there.
        /// </summary>
        bool Read(out byte[] dataBuffer, long offset, int size);

        /// <summary>
        /// Closes the target.
        /// </summary>
        bool Close();

        string GetFileName();

        /// <summary>
        /// Length of the target in bytes, or -1 when it is not open.
        /// </summary>
        long GetLength();
    }
}
