namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Identifies a folder: the reader that found it, its partition and its node number.
    /// </summary>
    public class FolderID
    {
        /// <summary>
        /// Creates the id; the partition id gets the same reader id.
        /// </summary>
        /// <param name="readerId">Id of the file system reader.</param>
        /// <param name="partitionIdOrOffset">Partition id or disk offset, in decimal digits.</param>
        /// <param name="folderNodeNumber">Node number of the folder, in decimal digits.</param>
        public FolderID(string readerId, string partitionIdOrOffset, string folderNodeNumber)
        {
            ReaderID = readerId;
            PartitionID = new PartitionId(readerId, partitionIdOrOffset);
            FolderNodeNumber = long.Parse(folderNodeNumber);
        }

        public string ReaderID { get; set; }

        public PartitionId PartitionID { get; set; }

        public long FolderNodeNumber { get; set; }
    }
}
