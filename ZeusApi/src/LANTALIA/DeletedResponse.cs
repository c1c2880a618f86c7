using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZeusApi.LANTALIA
{
    /// <summary>
    /// Response relating to list of deleted items
    /// </summary>
    [DataContract]
    internal class DeletedResponse : IApiResponse
    {
        /// <summary>
        /// Object containing list of deleted files
        /// </summary>
        [DataMember]
        public IEnumerable<DeletedEntry> Files { get; set; }

        /// <summary>
        /// Object containing list of deleted folders
        /// </summary>
        [DataMember]
        public IEnumerable<DeletedEntry> Folders { get; set; }

        /// <summary>
        /// Indicates whether the operation succeeded or not
        /// </summary>
        [DataMember]
        public bool Success { get; set; }
        /// <summary>
        /// On Error, fault code raised
        /// </summary>
        [DataMember]
        public string ErrorId { get; set; }
        /// <summary>
        /// On Error, human readable description of the error  (most 128 bytes)
        /// </summary>
        [DataMember]
        public string Message { get; set; }
    }
}
