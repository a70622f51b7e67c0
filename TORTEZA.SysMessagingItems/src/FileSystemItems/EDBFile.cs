namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// A database file; a search treats it like any other file.
    /// </summary>
    public class EDBFile : SysFile
    {
    }
}
