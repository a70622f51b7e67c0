using System;
using System.IO;
using TORTEZA.FileSystemItems;

namespace PrinoVex.VHDStorage.IO
{
    /// <summary>
    /// Every write opens, appends to and closes the report file, so rows already written stay on
    /// disk even if the writer is never disposed.
    /// </summary>
    public class CSVWriter:IDisposable
    {
        public enum CSVWriterObjectType
        {
            SysFile = 0,
            SysFolder,
            None
        }

        #region Constants

        private const string CommaSeperator = ",";
        private const string DefaultColumnHeader = "Name, Node Number, Parent Node Number, Path";
        #endregion

        #region Private Data Members

        private string _file;
        private CSVWriterObjectType _writerObjectType;

        #endregion

        #region Constructor

        public CSVWriter(string file)
        {
            // The type starts as None and no member shown here changes it.
            _writerObjectType = CSVWriterObjectType.None;
            _file = file;
            // The header is appended, not written over, so an existing file with the same path
            // gets another header line after its old contents.
            AddRow(DefaultColumnHeader + Environment.NewLine);
        }

        #endregion

        #region Public Member Function

        /// <summary>
        /// Add the Row information to the specified File.
        /// </summary>
        /// <param name="rowData">Text of the Row to be added.</param>
        /// <returns>Return true, if add row information succeded.</returns>
        public bool AddRow(string rowData)
        {
            bool success = false;
            // Nothing is written for an empty row or once Dispose has cleared the path, and the
            // call returns false.
            if (!string.IsNullOrEmpty(rowData) && !string.IsNullOrEmpty(_file))
            {
                // The text is written as given, so the caller must supply the trailing newline.
                // The header is passed with one for that reason.
                File.AppendAllText(_file, rowData);
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Add the Row information to the specified File.
        /// </summary>
        /// <param name="file">File object with the Row information.</param>
        /// <returns>Return true, if add row information succeded.</returns>
        public bool AddRow(SysFile file)
        {
            bool success = false;
            if (file != null && !string.IsNullOrEmpty(_file))
            {
                // Columns follow the header order: name, file node, parent folder node, path.
                File.AppendAllText(_file, file.Name + CommaSeperator 
                    + file.FileID.FileNodeNumber + CommaSeperator + 
                    file.FileID.ParentFolderID.FolderNodeNumber + CommaSeperator 
                    + file.FolderPath + Environment.NewLine);
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Add the Row information to the specified File.
        /// </summary>
        /// <param name="folder">Folder object with the Row information.</param>
        /// <returns>Return true, if add row information succeded.</returns>
        public bool AddRow(SysFolder folder)
        {
            bool success = false;
            if (folder != null && !string.IsNullOrEmpty(_file))
            {
                // The parent column writes ParentFolderID itself, where file rows write the
                // parent's FolderNodeNumber.
                File.AppendAllText(_file, folder.Name + CommaSeperator
                    + folder.FolderID.FolderNodeNumber + CommaSeperator +
                    folder.ParentFolderID + CommaSeperator + folder.FolderPath + Environment.NewLine);
                success = true;
            }
            return success;
        }

        public void Dispose()
        {
            // Clearing the path makes every later AddRow return false instead of writing.
            _file = null;
        }

        #endregion
    }
}
