/*
 * Runs VHDReader through the calls a host makes, on images that one shared Images fixture builds
 * for the whole class. Each test opens its own reader in a using block and scans it into a
 * dictionary keyed by FolderPath. It then finds objects with keys built by Path and compares what
 * Read gives with the files the script wrote. On the MBR images, Device1 is NTFS, Device2 FAT32
 * and Device3 FAT16.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PrinoVex.VHDStorage;
using PrinoVex.VHDStorage.IO;
using TORTEZA.FileSystemItems;
using Xunit;

namespace PrinoVex.VHDStorage.Tests
{
    /// <summary>
    /// The library's jobs, run through VHDReader as a host calls it, on images built by make-images.sh.
    /// </summary>
    public class VHDReaderTests : IClassFixture<Images>
    {
        /// <summary>
        /// The time make-images.sh gives every file and folder.
        /// </summary>
        private static readonly DateTime Written = new DateTime(2021, 3, 4, 10, 20, 30);

        /// <summary>
        /// xUnit creates this fixture once and gives every test the same instance, then disposes it
        /// after the last test, which deletes the image folder.
        /// </summary>
        private readonly Images _images;

        public VHDReaderTests(Images images)
        {
            _images = images;
        }

        /// <summary>
        /// Builds the key a scan gives. Path("mbr-fixed.vhd", 2, @"SUB\INNER.BIN") yields
        /// \mbr-fixed.vhd\Device2\Root-Folder\SUB\INNER.BIN, and an empty path yields the root
        /// folder's path with no trailing backslash.
        /// </summary>
        private static string Path(string image, int partition, string path)
        {
            return $@"\{image}\Device{partition}\Root-Folder" + (path.Length > 0 ? @"\" + path : "");
        }

        /// <summary>
        /// One expectation serves both images, so fixed and dynamic must list the same layout.
        /// </summary>
        [Theory]
        [InlineData("mbr-fixed.vhd")]
        [InlineData("mbr-dynamic.vhd")]
        public void GetPartitions_ListsMbrPrimariesAndTheLogicalPartition(string image)
        {
            using (VHDReader reader = _images.Open(image))
            {
                // Integer division by 1048576 gives whole MiB, so an offset of 1048576 bytes
                // prints as 1.
                string[] partitions = reader.GetPartitions().Select(p => $"{p.FileSystemType} {p.Offset / 1048576} {p.TotalSpace / 1048576}").ToArray();

                // No Extended entry is expected: the container of the logical NTFS partition at 70
                // MiB is not listed itself.
                Assert.Equal(new[] { "NTFS 1 16", "FAT32_LBA 17 36", "FAT16 53 16", "NTFS 70 8" }, partitions);
            }
        }

        [Fact]
        public void GetPartitions_ListsGptPartitionsWithTheirSizes()
        {
            using (VHDReader reader = _images.Open("gpt-dynamic.vhd"))
            {
                // Offsets and sizes stay in bytes here. The FAT32 partition starts at 26214400 =
                // 1048576 + 25165824, exactly where the NTFS partition ends.
                string[] partitions = reader.GetPartitions().Select(p => $"{p.FileSystemType} {p.Offset} {p.TotalSpace}").ToArray();

                Assert.Equal(new[] { "NTFS 1048576 25165824", "FAT32 26214400 40877568" }, partitions);

                // A boot sector that the host hands in is read as the partition's.
                PartitionInfo ntfs = reader.GetPartitions()[0];
                byte[] bootSector;
                // Reads the first 512 bytes at the partition's disk offset directly, without a
                // scan.
                reader.GetDataBufferFromDiskOffset(ntfs.Offset, out bootSector, 512);
                ntfs.BootSector = bootSector;
                // The same PartitionInfo goes to the constructor and, by ref, to
                // GetPartitionInformation, which must succeed on the sector handed in.
                Assert.True(new NTFSReader(reader, ntfs).GetPartitionInformation(ref ntfs));
            }
        }

        [Fact]
        public void Scan_RaisesNtfsFoldersAndFilesWithPathsAndSizes()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                Dictionary<string, object> found = _images.Scan(reader);

                // NTFS metadata such as $Extend and its $Quota come through as an ordinary folder
                // and file.
                Assert.IsType<SysFolder>(found[Path("mbr-fixed.vhd", 1, "$Extend")]);
                Assert.IsType<SysFile>(found[Path("mbr-fixed.vhd", 1, @"$Extend\$Quota")]);
                Assert.Equal(3000000, ((SysFile)found[Path("mbr-fixed.vhd", 1, "big.bin")]).ActualSize);
                Assert.Equal(100, ((SysFile)found[Path("mbr-fixed.vhd", 1, "tiny.txt")]).ActualSize);
                // Leaving out names that start with $ leaves the four files big.bin, tiny.txt,
                // after.bin and record.bin, which other tests read from this partition.
                Assert.Equal(4, found.Values.OfType<SysFile>().Count(f => f.FolderPath.StartsWith(Path("mbr-fixed.vhd", 1, "")) && !f.Name.StartsWith("$")));
            }
        }

        [Fact]
        public async Task Scan_GoesOnPastNtfsRecordsWhoseFlagsOrParentsDisagree()
        {
            using (VHDReader reader = _images.Open("gpt-dynamic.vhd"))
            {
                // Runs on a task, so the test can time the scan out instead of blocking on it.
                Task<Dictionary<string, object>> scan = Task.Run(() => _images.Scan(reader));
                // A scan that has not ended within a minute is stopped.
                bool ended = await Task.WhenAny(scan, Task.Delay(TimeSpan.FromMinutes(1))) == scan;
                // Called whether or not the scan ended, so a scan still running stops and the
                // await below can return.
                reader.StopScan();

                // The damaged record is passed over; of the two folders, one goes under the orphan folder and the other under it.
                Assert.True(ended);
                // Sorting by length puts the outer loop- folder first, because the inner folder's
                // path contains it.
                string[] loops = (await scan).Values.OfType<SysFolder>().Where(f => f.Name.StartsWith("loop-")).Select(f => f.FolderPath).OrderBy(p => p.Length).ToArray();
                Assert.Equal(2, loops.Length);
                Assert.StartsWith(Path("gpt-dynamic.vhd", 1, @"Orphan-Folder\loop-"), loops[0]);
                Assert.StartsWith(loops[0] + @"\loop-", loops[1]);
            }
        }

        [Fact]
        public void Scan_RaisesFat32LongNameSubfolderAndDeletedFileWithTheirTimes()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                // A first scan without a temporary path; the second one on the same reader reads the subfolder again.
                Assert.True(reader.Scan(new FSReaderScanParams()));
                // The handlers from this call see only the second scan, so the checks below test
                // what that scan raised.
                Dictionary<string, object> found = _images.Scan(reader);

                SysFile longName = (SysFile)found[Path("mbr-fixed.vhd", 2, "A long file name.txt")];
                SysFolder subfolder = (SysFolder)found[Path("mbr-fixed.vhd", 2, "SUB")];
                SysFile inner = (SysFile)found[Path("mbr-fixed.vhd", 2, @"SUB\INNER.BIN")];
                // A deleted FAT entry has its first name byte overwritten, so its name comes back
                // with ? in place of the lost first letter.
                SysFile deleted = (SysFile)found[Path("mbr-fixed.vhd", 2, "?ONE.TXT")];
                Assert.Equal(new long[] { 5000, 1500, 700 }, new[] { longName.ActualSize, inner.ActualSize, deleted.ActualSize });
                Assert.True(deleted.Deleted);
                Assert.False(longName.Deleted);
                // Written falls on an even second, so it fits FAT's two-second time field and
                // comes back exactly.
                Assert.Equal(new[] { Written, Written, Written, Written }, new[] { longName.Created, longName.Modified, subfolder.Created, subfolder.Modified });
                SysFile nodate = (SysFile)found[Path("mbr-fixed.vhd", 2, "NODATE.TXT")];
                // Missing created and access dates come back as DateTime.MinValue, while Modified
                // still holds Written.
                Assert.Equal(new[] { DateTime.MinValue, DateTime.MinValue, Written }, new[] { nodate.Created, nodate.LastAccess, nodate.Modified });
            }
        }

        [Theory]
        [InlineData("mbr-fixed.vhd")]
        [InlineData("mbr-dynamic.vhd")]
        public void Fat16_ScanFindsEveryFileAndReadGivesThemByteIdentical(string image)
        {
            using (VHDReader reader = _images.Open(image))
            {
                Dictionary<string, object> found = _images.Scan(reader);
                List<SysFile> files = found.Values.OfType<SysFile>().Where(f => f.FolderPath.StartsWith(Path(image, 3, ""))).ToList();

                Assert.Equal(108, files.Count);
                SysFile multi = (SysFile)found[Path(image, 3, "MULTI.BIN")];
                SysFile deep = (SysFile)found[Path(image, 3, @"SUB\Deep file.txt")];
                SysFile nodate = (SysFile)found[Path(image, 3, "NODATE.TXT")];
                SysFolder nodated = (SysFolder)found[Path(image, 3, "NODATED")];
                Assert.Equal(new[] { Written, Written }, new[] { multi.Created, multi.Modified });
                Assert.Equal(new[] { DateTime.MinValue, DateTime.MinValue, Written }, new[] { nodate.Created, nodate.LastAccess, nodate.Modified });
                // A folder with missing dates gets DateTime.MinValue in the same way a file does.
                Assert.Equal(new[] { DateTime.MinValue, DateTime.MinValue, Written }, new[] { nodated.Created, nodated.LastAccess, nodated.Modified });
                Assert.Equal(_images.Content("multi.bin"), Images.ReadAll(reader, multi));
                Assert.Equal(_images.Content("sub/Deep file.txt"), Images.ReadAll(reader, deep));
                // For example, i = 7 gives "Root file 007.txt", which is compared with root16/Root
                // file 007.txt among the script's files.
                for (int i = 1; i <= 105; i++)
                {
                    string name = $"Root file {i:000}.txt";
                    Assert.Equal(_images.Content("root16/" + name), Images.ReadAll(reader, (SysFile)found[Path(image, 3, name)]));
                }
            }
        }

        [Fact]
        public void GetFolderFiles_RaisesTheFilesOfThatFolder()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                SysFolder subfolder = (SysFolder)_images.Scan(reader)[Path("mbr-fixed.vhd", 2, "SUB")];
                List<string> raised = new List<string>();
                // Attached after the scan, so only events from GetFolderFiles land in this list.
                reader.eFileFound += file => raised.Add(file.FolderPath);

                reader.GetFolderFiles(subfolder.FolderID);

                Assert.Equal(new[] { Path("mbr-fixed.vhd", 2, @"SUB\INNER.BIN") }, raised);
            }
        }

        [Fact]
        public void GetFiles_ReturnsTheFilesAskedFor()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                Dictionary<string, object> found = _images.Scan(reader);
                SysFile ntfsFile = (SysFile)found[Path("mbr-fixed.vhd", 1, "after.bin")];
                SysFile fatFile = (SysFile)found[Path("mbr-fixed.vhd", 2, @"SUB\INNER.BIN")];

                // One call mixes a file from the NTFS partition with one from the FAT32 partition.
                SysFile[] files = reader.GetFiles(new[] { ntfsFile.FileID, fatFile.FileID });

                // SysFile does not override Equals, so this holds only if GetFiles returns the
                // very instances the scan raised, in the order asked for.
                Assert.Equal(new[] { ntfsFile, fatFile }, files);
            }
        }

        [Fact]
        public void Read_GivesNonResidentNtfsAndFat32FilesByteIdentical()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                Dictionary<string, object> found = _images.Scan(reader);
                SysFile longName = (SysFile)found[Path("mbr-fixed.vhd", 2, "A long file name.txt")];

                // A read left after its first chunk; the next read from offset 0 starts the file anew.
                byte[] firstChunk;
                // Read returns the count it actually gave, 512 here, which can be less than the
                // size asked, so ReadAll advances by that count.
                Assert.Equal(512, reader.Read(longName.FileID, out firstChunk, 0, Common.BufferSize));
                // Reading big.bin in between checks that the unfinished read of the other file
                // does not disturb it.
                Assert.Equal(_images.Content("big.bin"), Images.ReadAll(reader, (SysFile)found[Path("mbr-fixed.vhd", 1, "big.bin")]));
                Assert.Equal(_images.Content("A long file name.txt"), Images.ReadAll(reader, longName));
                Assert.Equal(_images.Content("sub/inner.bin"), Images.ReadAll(reader, (SysFile)found[Path("mbr-fixed.vhd", 2, @"SUB\INNER.BIN")]));
            }
        }

        [Theory]
        [InlineData("mbr-fixed.vhd")]
        [InlineData("mbr-dynamic.vhd")]
        public void Read_GivesResidentNtfsFilesByteIdentical(string image)
        {
            using (VHDReader reader = _images.Open(image))
            {
                Dictionary<string, object> found = _images.Scan(reader);
                SysFile tiny = (SysFile)found[Path(image, 1, "tiny.txt")];
                SysFile record = (SysFile)found[Path(image, 1, "record.bin")];

                // Both must be flagged IsDataResident, or the comparisons below would not cover
                // resident data.
                Assert.True(tiny.IsDataResident && record.IsDataResident);
                Assert.Equal(_images.Content("tiny.txt"), Images.ReadAll(reader, tiny));
                Assert.Equal(_images.Content("record.bin"), Images.ReadAll(reader, record));
            }
        }

        [Fact]
        public void Read_EndsAFileAcrossDynamicBlocksAtItsSizeAndThenReadsTheNextFile()
        {
            using (VHDReader reader = _images.Open("mbr-dynamic.vhd"))
            {
                Dictionary<string, object> found = _images.Scan(reader);

                // big.bin crosses dynamic blocks. after.bin, read next, must still match its own
                // content, so the first read has to stop at big.bin's size.
                Assert.Equal(_images.Content("big.bin"), Images.ReadAll(reader, (SysFile)found[Path("mbr-dynamic.vhd", 1, "big.bin")]));
                Assert.Equal(_images.Content("after.bin"), Images.ReadAll(reader, (SysFile)found[Path("mbr-dynamic.vhd", 1, "after.bin")]));
            }
        }

        [Fact]
        public void Read_GivesFilesWhoseBlocksLieMoreThan4GiBIntoTheImageFile()
        {
            // 4 GiB is 2^32 bytes, so these block offsets in the image file do not fit in 32 bits.
            using (VHDReader reader = _images.Open("mbr-far.vhd"))
            {
                Dictionary<string, object> found = _images.Scan(reader);

                Assert.Equal(_images.Content("big.bin"), Images.ReadAll(reader, (SysFile)found[Path("mbr-far.vhd", 1, "big.bin")]));
                Assert.Equal(_images.Content("A long file name.txt"), Images.ReadAll(reader, (SysFile)found[Path("mbr-far.vhd", 2, "A long file name.txt")]));
                Assert.Equal(_images.Content("multi.bin"), Images.ReadAll(reader, (SysFile)found[Path("mbr-far.vhd", 3, "MULTI.BIN")]));
            }
        }

        [Fact]
        public void Read_GivesFilesInUnallocatedDynamicBlocksAsZerosAndTheFilesAfterThem()
        {
            using (VHDReader reader = _images.Open("zeros-dynamic.vhd"))
            {
                Dictionary<string, object> found = _images.Scan(reader);

                for (int partition = 1; partition <= 3; partition++)
                {
                    foreach (string name in new[] { "zeros.bin", "after.bin" })
                    {
                        // Partitions 1 and 2 list these files in capitals, for example zeros.bin
                        // as ZEROS.BIN. Partition 3 keeps the names as written.
                        string path = Path("zeros-dynamic.vhd", partition, partition < 3 ? name.ToUpper() : name);
                        Assert.Equal(_images.Content(name), Images.ReadAll(reader, (SysFile)found[path]));
                    }
                }
            }
        }

        [Fact]
        public void StopScan_FromAnEventHandlerEndsTheWholeScan()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                List<string> raised = new List<string>();
                reader.eFileFound += file =>
                {
                    raised.Add(file.FolderPath);
                    // The stop is asked from inside the very first file event.
                    if (raised.Count == 1)
                    {
                        reader.StopScan();
                    }
                };

                reader.Scan(new FSReaderScanParams() { TmpStoragePath = System.IO.Path.Combine(_images.Folder, "tmp") });

                // $MFT of partition 1 is the first file raised, and no file from any later
                // partition follows the stop.
                Assert.Equal(new[] { Path("mbr-fixed.vhd", 1, "$MFT") }, raised);
            }
        }

        [Fact]
        public void Search_RaisesOnceEachFileMatchingNameAndDate()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                // An empty path gives the FAT32 partition's root folder, which is the only folder
                // searched.
                SysFolder root = (SysFolder)_images.Scan(reader)[Path("mbr-fixed.vhd", 2, "")];
                List<string> raised = new List<string>();
                reader.eFileFound += file => raised.Add(file.Name);
                SearchReaderParams search = new SearchReaderParams() { FoldersToSearch = new List<object>() { root }, TextToSearch = "LONG" };

                search.FilterType = SearchFilterType.CreatedDate;
                search.From = Written.Date;
                // The range runs from midnight of Written's day to the next midnight, so a
                // creation at Written lies inside it.
                search.To = Written.Date.AddDays(1);
                reader.Search(search);
                Assert.Equal(new[] { "A long file name.txt" }, raised);

                raised.Clear();
                search.FilterType = SearchFilterType.ModifiedDate;
                // To now ends one second before Written while From stays at midnight, so a file
                // modified at Written falls outside and nothing is raised.
                search.To = Written.AddSeconds(-1);
                reader.Search(search);
                Assert.Empty(raised);

                search.FilterType = SearchFilterType.CreateOrModifiedOrAccessDate;
                // No name contains "absent", so nothing is raised whatever the dates; raised is
                // still empty from the step before.
                search.TextToSearch = "absent";
                reader.Search(search);
                Assert.Empty(raised);
            }
        }

        [Fact]
        public void CSVWriter_WritesARowForAScannedFileAndFolder()
        {
            using (VHDReader reader = _images.Open("mbr-fixed.vhd"))
            {
                Dictionary<string, object> found = _images.Scan(reader);
                SysFile file = (SysFile)found[Path("mbr-fixed.vhd", 2, @"SUB\INNER.BIN")];
                SysFolder folder = (SysFolder)found[Path("mbr-fixed.vhd", 2, "SUB")];
                string report = System.IO.Path.Combine(_images.Folder, "report.csv");

                using (CSVWriter writer = new CSVWriter(report))
                {
                    Assert.True(writer.AddRow(file));
                    Assert.True(writer.AddRow(folder));
                }

                // The header separates names with ", " but the rows use bare commas. The file
                // row's parent column is SUB's node number, and SUB's own parent column is 0.
                Assert.Equal(new[]
                {
                    "Name, Node Number, Parent Node Number, Path",
                    $@"INNER.BIN,{file.FileID.FileNodeNumber},{folder.FolderID.FolderNodeNumber},\mbr-fixed.vhd\Device2\Root-Folder\SUB\INNER.BIN",
                    $@"SUB,{folder.FolderID.FolderNodeNumber},0,\mbr-fixed.vhd\Device2\Root-Folder\SUB"
                }, File.ReadAllLines(report));
            }
        }
    }
}
