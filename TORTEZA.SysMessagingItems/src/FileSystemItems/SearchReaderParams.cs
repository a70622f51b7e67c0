using System;
using System.Collections.Generic;

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Which date of a file a search compares with its range.
    /// </summary>
    public enum SearchFilterType
    {
        CreatedDate,
        ModifiedDate,
        AccessedDate,
        CreateOrModifiedOrAccessDate
    }

    /// <summary>
    /// Parameters of a search by name and date.
    /// </summary>
    public class SearchReaderParams
    {
        /// <summary>
        /// The folders (SysFolder) whose files are searched.
        /// </summary>
        public List<object> FoldersToSearch { get; set; }

        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public SearchFilterType FilterType { get; set; }

        /// <summary>
        /// Text that a file name must contain, case ignored.
        /// </summary>
        public string TextToSearch { get; set; }
    }
}
