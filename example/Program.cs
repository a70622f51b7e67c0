/*
 * Runs the library from the command line: it opens a VHDReader on the image, prints its
 * partitions, then scans with handlers that collect every raised file and folder. Extract copies
 * each collected file into OUTDIR/files under its FolderPath, and WriteReports writes the two CSV
 * reports. With a third argument, the root folders from the scan are searched for that text. The
 * file handler stays attached, so the list it fills is cleared first and then holds only the
 * search hits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrinoVex.VHDStorage.IO;
using TORTEZA.FileSystemItems;

namespace PrinoVex.VHDStorage.Example
{
    /// <summary>
    /// Does a host's part: opens a VHD, lists its partitions, scans them, extracts every file,
    /// writes the CSV reports and, when a text is given, searches the root folders for it.
    /// Usage: IMAGE.vhd OUTDIR [TEXT]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: IMAGE.vhd OUTDIR [TEXT]");
                // Exit code 2 marks wrong usage; a finished run returns 0.
                return 2;
            }

            // Made absolute so that both the output folder and the report paths printed later are
            // full paths.
            string outDir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(outDir);
            StorageParams storageParams = new StorageParams();
            storageParams.FileSystemReaderParams = new FileSystemReaderParams();
            storageParams.FileSystemReaderParams.DriveFilePath = Path.GetFullPath(args[0]);

            using (VHDReader reader = new VHDReader(storageParams))
            {
                // A null result from GetPartitions is treated as no partitions rather than failing
                // the loop.
                foreach (PartitionInfo partition in reader.GetPartitions() ?? new PartitionInfo[0])
                {
                    Console.WriteLine($"Partition {partition.PartitionLabel}: {partition.FileSystemType}, offset {partition.Offset}, size {partition.TotalSpace}");
                }

                List<SysFile> files = new List<SysFile>();
                List<SysFolder> folders = new List<SysFolder>();
                // Attached before Scan, because the two lists are filled only from its events.
                reader.eFolderFound += folder =>
                {
                    folders.Add(folder);
                    Console.WriteLine($"Folder {folder.FolderPath}{(folder.Deleted ? " (deleted)" : "")}");
                };
                reader.eFileFound += file =>
                {
                    files.Add(file);
                    Console.WriteLine($"File {file.FolderPath}, {file.ActualSize} bytes{(file.Deleted ? " (deleted)" : "")}");
                };
                reader.Scan(new FSReaderScanParams() { TmpStoragePath = Path.Combine(outDir, Common.TempStorageFolderName) });

                // Iterates a copy, so the still-attached handler cannot change the list being
                // enumerated.
                foreach (SysFile file in files.ToArray())
                {
                    // FolderPath uses backslashes and starts with one. On Linux,
                    // \img.vhd\Device1\Root-Folder\a.txt becomes
                    // img.vhd/Device1/Root-Folder/a.txt. The leading separator is trimmed because
                    // Path.Combine drops outDir for a rooted second part.
                    string target = Path.Combine(outDir, "files", file.FolderPath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // A file that fails to extract is reported, and the loop goes on with the next
                    // one.
                    try
                    {
                        Console.WriteLine($"Extracted {target}, {Extract(reader, file, target)} bytes");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Not extracted {target}: {ex.Message}");
                    }
                }

                WriteReports(outDir, files, folders);

                if (args.Length > 2)
                {
                    SearchReaderParams searchParams = new SearchReaderParams();
                    searchParams.FoldersToSearch = folders.FindAll(folder => folder.Name == Common.RootFolderName).ConvertAll(folder => (object)folder);
                    // 1980 is the earliest year a FAT timestamp can hold.
                    searchParams.From = new DateTime(1980, 1, 1);
                    searchParams.To = DateTime.Now;
                    searchParams.FilterType = SearchFilterType.CreateOrModifiedOrAccessDate;
                    searchParams.TextToSearch = args[2];
                    // The same handler receives the search's file events, so clearing leaves only
                    // the hits to print.
                    files.Clear();
                    reader.Search(searchParams);
                    files.ForEach(file => Console.WriteLine($"Found {file.FolderPath}"));
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads a file the way a host does: Read until ActualSize bytes came or it returns 0 or less.
        /// </summary>
        private static long Extract(VHDReader reader, SysFile file, string target)
        {
            // Serves both as the count of bytes written and as the offset of the next Read.
            long total = 0;
            using (FileStream output = File.Create(target))
            {
                while (total < file.ActualSize)
                {
                    byte[] buffer;
                    int count = reader.Read(file.FileID, out buffer, total, (int)Math.Min(Common.BufferSize, file.ActualSize - total));
                    // A result of 0 or -1 ends the copy early, so the output can be shorter than
                    // ActualSize.
                    if (count <= 0)
                    {
                        break;
                    }
                    output.Write(buffer, 0, count);
                    total += count;
                }
            }
            return total;
        }

        /// <summary>
        /// Writes AllFiles.csv and AllFolders.csv into the output folder.
        /// </summary>
        private static void WriteReports(string outDir, List<SysFile> files, List<SysFolder> folders)
        {
            string filesReport = Path.Combine(outDir, NTFSReader.AllFilesCSVReportFileName + NTFSReader.ReportFileExtension);
            string foldersReport = Path.Combine(outDir, NTFSReader.AllFoldersCSVReportFileName + NTFSReader.ReportFileExtension);
            // File.Delete does nothing when the file is absent.
            File.Delete(filesReport);
            File.Delete(foldersReport);
            using (CSVWriter writer = new CSVWriter(filesReport))
            {
                files.ForEach(file => writer.AddRow(file));
            }
            using (CSVWriter writer = new CSVWriter(foldersReport))
            {
                folders.ForEach(folder => writer.AddRow(folder));
            }
            Console.WriteLine($"Wrote {filesReport} and {foldersReport}");
        }
    }
}
