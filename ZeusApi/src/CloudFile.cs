using System;
using System.Linq;

namespace ZeusApi
{
    /// <summary>
    /// File or Folder entity
    /// </summary>
    public class CloudFile
    {
        /// <summary>
        /// Indicates whether the entry is a directory
        /// </summary>
        public bool IsFolder { get; set; }

        /// <summary>
        /// Entry name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Current path of entity (For deleted entries, this is path it was deleted from)
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Internal database identifier for for the entry
        /// </summary>
        public string EntryId { get; set; }

        /// <summary>
        /// Size of file (0 if entry is a directory)
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Hash value of the most recent revision (null if entry is a folder)
        /// </summary>
        public string MD5 { get; set; }

        /// <summary>
        /// File creation date
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// File modification date
        /// </summary>
        public DateTime Modified { get; set; }

        /// <summary>
        /// Username of the last person who performed an update to the entry
        /// </summary>
        public string ModifiedMember { get; set; }

        /// <summary>
        /// Indicates whether there is a conflicting entry that was created at the time this file was written
        /// </summary>
        public bool IsConflicted { get; set; }

    }
}
