namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Kind of a folder. Normal is the default.
    /// </summary>
    public enum SysFolderType
    {
        Normal,
        Root,
        NTFSDirectory
    }
}
