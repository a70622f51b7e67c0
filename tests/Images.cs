using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;

namespace PrinoVex.VHDStorage.Tests
{
    /// <summary>
    /// Builds the test images once with make-images.sh, and reads them the way a host does.
    /// </summary>
    public sealed class Images : IDisposable
    {
        public Images()
        {
            Folder = Path.Combine(Path.GetTempPath(), "vhdstorage-tests-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo start = new ProcessStartInfo("bash") { RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "make-images.sh"));
            start.ArgumentList.Add(Folder);
            using (Process script = Process.Start(start))
            {
                string errors = script.StandardError.ReadToEnd();
                script.WaitForExit();
                if (script.ExitCode != 0)
                {
                    throw new InvalidOperationException("make-images.sh failed: " + errors);
                }
            }
        }

        public string Folder { get; }

        /// <summary>
        /// The bytes the script put into an image under this path.
        /// </summary>
        public byte[] Content(string path)
        {
            return File.ReadAllBytes(Path.Combine(Folder, "files", path));
        }

        public VHDReader Open(string image)
        {
            StorageParams storageParams = new StorageParams();
            storageParams.FileSystemReaderParams = new FileSystemReaderParams();
            storageParams.FileSystemReaderParams.DriveFilePath = Path.Combine(Folder, image);
            return new VHDReader(storageParams);
        }

        /// <summary>
        /// Scans the image and returns the files and folders its events raised, by path.
        /// </summary>
        public Dictionary<string, object> Scan(VHDReader reader)
        {
            Dictionary<string, object> found = new Dictionary<string, object>();
            reader.eFileFound += file => found[file.FolderPath] = file;
            reader.eFolderFound += folder => found[folder.FolderPath] = folder;
            reader.Scan(new FSReaderScanParams() { TmpStoragePath = Path.Combine(Folder, "tmp") });
            return found;
        }

        /// <summary>
        /// Reads a file as a host does: Read until ActualSize bytes came or it returns 0 or less.
        /// </summary>
        public static byte[] ReadAll(VHDReader reader, SysFile file)
        {
            MemoryStream data = new MemoryStream();
            while (data.Length < file.ActualSize)
            {
                byte[] buffer;
                int count = reader.Read(file.FileID, out buffer, data.Length, (int)Math.Min(Common.BufferSize, file.ActualSize - data.Length));
                if (count <= 0)
                {
                    break;
                }
                data.Write(buffer, 0, count);
            }
            return data.ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
