using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZeusApi.LANTALIA
{
    /// <summary>
    /// One entry of a "dir" reply: a file or folder, and for a folder the entries it holds
    /// </summary>
    [DataContract]
    internal class DirEntry
    {
        [DataMember]
        public string EntryName { get; set; }
        [DataMember]
        public string EntryId { get; set; }
        [DataMember]
        public bool IsFolder { get; set; }
        [DataMember]
        public string MD5Hash { get; set; }
        [DataMember]
        public DateTime? CreateTime { get; set; }
        [DataMember]
        public DateTime? ModifyTime { get; set; }
        [DataMember]
        public string ModifyMemberDisplayName { get; set; }
        [DataMember]
        public long? Size { get; set; }
        [DataMember]
        public IEnumerable<DirEntry> Entries { get; set; }
    }

    /// <summary>
    /// Filespace object of the service
    /// </summary>
    [DataContract]
    internal class Filespace
    {
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string FilespaceId { get; set; }
        [DataMember]
        public string OrgId { get; set; }
    }

    /// <summary>
    /// Organization object of the service
    /// </summary>
    [DataContract]
    internal class Organization
    {
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string OrgId { get; set; }
        [DataMember]
        public string SystemAndServiceEmail { get; set; }
    }
}
