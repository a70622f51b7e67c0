using System;

namespace PrinoVex.VHDStorage.Core.GPT
{
    /// <summary>
    /// This class represents partition types of Widows Operating System.
    /// In other words, given set of GUIDs combination identify that the given partition is formatted by Windows OS.
    /// </summary>
    public sealed class WindowsOperatingSystem
    {
        /// <summary>
        /// Microsoft reserved partition
        /// </summary>
        const string MSR = "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";

        /// <summary>
        /// Basic Data Partition
        /// </summary>
        const string BasicDataPartition = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";

        /// <summary>
        /// Logical Disk Manager metadata partition.
        /// </summary>
        const string LDM = "5808C8AA-7E8F-42E0-85D2-E1E90434CFB3";

        /// <summary>
        /// Logical Disk Manager data partition.
        /// </summary>
        const string LogicalDiskManagerDataPartition = "AF9B60A0-1431-4F62-BC68-3311714A69AD";

        /// <summary>
        /// Windows recovery Environment.
        /// </summary>
        const string WindowsRecoveryEnvironment = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";

        /// <summary>
        /// IBM Genaral Parallel File system
        /// </summary>
        const string IBMGeneralParallelFileSystem = "37AFFC90-EF7D-4E96-91C3-2D7AE055B174";

        /// <summary>
        /// Storage Spaces Partition.
        /// </summary>
        const string StorageSpacesPartition = "E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D";
    }
}
