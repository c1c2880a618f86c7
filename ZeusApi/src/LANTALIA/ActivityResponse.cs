using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZeusApi.LANTALIA
{
    /// <summary>
    /// Response relating to Activity history
    /// </summary>
    [DataContract]
    internal class ActivityResponse : IApiResponse
    {
        /// <summary>
        /// Array of ActivityEntry objects relating to file changes on the shortname
        /// </summary>
        [DataMember]
        public IEnumerable<ActivityEntry> Data { get; set; }
        /// <summary>
        /// Status of the request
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
