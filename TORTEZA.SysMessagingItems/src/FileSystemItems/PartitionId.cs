namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Identifies a partition by the reader that reads it and by its id or disk offset.
    /// </summary>
    public class PartitionId
    {
        public PartitionId()
        {
        }

        /// <summary>
        /// Creates the id from the reader id and the partition id or offset as text.
        /// </summary>
        /// <param name="readerId">Id of the reader of the partition.</param>
        /// <param name="partitionIdOrOffset">Partition id or disk offset, in decimal digits.</param>
        public PartitionId(string readerId, string partitionIdOrOffset)
        {
            ReaderId = readerId;
            PartitionIdOrOffset = long.Parse(partitionIdOrOffset);
        }

        public long PartitionIdOrOffset { get; set; }

        public string ReaderId { get; set; }
    }
}
