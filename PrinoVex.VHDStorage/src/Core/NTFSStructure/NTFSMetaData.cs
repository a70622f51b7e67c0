/*
 * Groups one partition's details with where its MFT starts and how large it is.
 */
using TORTEZA.FileSystemItems;

namespace PrinoVex.VHDStorage.Core.NTFSStructure
{
    public class NTFSMetaData
    {
        public PartitionInfo PartitionInfoInstance { get;set; }

        public long StartMFTOffset { get; set; }

        public long SizeOfMFT { get; set; }
    }
}
