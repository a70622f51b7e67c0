namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Identifies a file by its node number within its parent folder.
    /// </summary>
    public class FileID
    {
        public FileID()
        {
        }

        public long FileNodeNumber { get; set; }

        public FolderID ParentFolderID { get; set; }
    }
}
