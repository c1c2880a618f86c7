using System;
using System.Runtime.Serialization;

namespace ZeusApi.LANTALIA
{
    /// <summary>
    /// DeletedEntry object relating to a deleted change
    /// </summary>
    [DataContract]
    class DeletedEntry
    {
        /// <summary>
        /// Internal database identifier for for the entry
        /// </summary>
        [DataMember]
        public string EntryId { get; set; }
        /// <summary>
        /// Name of the deleted file or folder
        /// </summary>
        [DataMember]
        public string EntryName { get; set; }
        /// <summary>
        /// UTC time stamp of date the entity was modified
        /// </summary>
        [DataMember]
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Username of the last person who performed a file operation on the file.
        /// </summary>
        [DataMember]
        public string ModifyMember { get; set; }
        /// <summary>
        /// Human readable display name
        /// </summary>
        [DataMember]
        public string ModifyMemberDisplayName { get; set; }
        /// <summary>
        /// Size of file in bytes (0 if the deleted entry is a folder)
        /// </summary>
        [DataMember]
        public long Size { get; set; }
        /// <summary>
        /// Mime type of the file
        /// </summary>
        [DataMember]
        public string MimeType { get; set; }
    }
}
