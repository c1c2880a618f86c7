using System;
using System.Runtime.Serialization;

namespace ZeusApi.LANTALIA
{
    /// <summary>
    /// ActivityEntry object relating to a change
    /// </summary>
    [DataContract]
    class ActivityEntry
    {
        /// <summary>
        /// Event identifier
        /// </summary>
        [DataMember]
        public string EventId { get; set; }
        /// <summary>
        /// UTC date and time the event occurred
        /// </summary>
        [DataMember]
        public DateTime EventTime { get; set; }
        /// <summary>
        /// Account ID of the member who initiated the file operation
        /// </summary>
        [DataMember]
        public string AccountId { get; set; }
        /// <summary>
        /// Short name of the grid
        /// </summary>
        [DataMember]
        public string ShortName { get; set; }
        /// <summary>
        /// Entry identifier of the file or folder being acted upon
        /// </summary>
        [DataMember]
        public string EntryId { get; set; }
        /// <summary>
        /// Version identifier of the file version being acted upon (the content revision ID)(files only)
        /// </summary>
        [DataMember]
        public string VersionId { get; set; }
        /// <summary>
        /// Path of the file or folder before the operation
        /// </summary>
        [DataMember]
        public string PathBefore { get; set; }
        /// <summary>
        /// Path of the file or folder after the operation. For a path that is deleted, this property contains the deleted filename. For path that is copied, this is the copied pathname.
        /// </summary>
        [DataMember]
        public string PathAfter { get; set; }
        /// <summary>
        /// Indicates whether the entry is a directory
        /// </summary>
        [DataMember]
        public ActivityPathType PathType { get; set; }
        /// <summary>
        /// Operation that was performed on the file or folder
        /// </summary>
        [DataMember]
        public ActivityOperationType Operation { get; set; }
        /// <summary>
        /// Size of file in bytes for create or modify actions (0 if entry is a folder)
        /// </summary>
        [DataMember]
        public int Size { get; set; }
        /// <summary>
        /// Protocol used to do the create, modify, rename, move, copy or delete operation (lantalia, gyrotrack, webdav, COM, internal)
        /// </summary>
        [DataMember]
        public string Protocol { get; set; }
    }
}
