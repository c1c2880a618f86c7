using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ZeusApi.LANTALIA
{
    /// <summary>
    /// Response to undelete entry request
    /// </summary>
    [DataContract]
    internal class UndeleteResponse : DirEntry, IApiResponse
    {
        /// <summary>
        /// Array of file/folders conflicting with the return path once delete is performed.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Conflicts { get; set; }
        /// <summary>
        /// A unique ID that can be used to delete the deleted file if it contains undesired data
        /// </summary>
        [DataMember]
        public string DeleteCookie { get; set; } // required only when the entry is a file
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

    /// <summary>
    /// Response relating to add folder request
    /// </summary>
    [DataContract]
    internal class DirResponse : DirEntry, IApiResponse
    {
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

    /// <summary>
    /// Response relating to get filespace request or add filespace request
    /// </summary>
    [DataContract]
    internal class FilespaceResponse : Filespace, IApiResponse
    {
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

    /// <summary>
    /// Response relating to get filespaces request
    /// </summary>
    [DataContract]
    internal class GetFilespacesResponse : IApiResponse
    {
        /// <summary>
        /// Filespace entities on the shortname
        /// </summary>
        [DataMember]
        public IEnumerable<Filespace> Filespaces { get; set; }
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

    /// <summary>
    /// Group object relating to marked changes
    /// </summary>
    [DataContract]
    internal class Group
    {
        /// <summary>
        /// UTC date and time the group was created
        /// </summary>
        [DataMember]
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// Unique identifier for the group
        /// </summary>
        [DataMember]
        public string GroupId { get; set; }
        /// <summary>
        /// Name of the group (cannot be changed once group has been created)
        /// </summary>
        [DataMember]
        public string GroupName { get; set; }
        /// <summary>
        /// Indicates on which grid group was created (legacy, old field always says "EZOnLine")
        /// </summary>
        [DataMember]
        public string GroupType { get; set; }
        /// <summary>
        /// UTC date of last modification
        /// </summary>
        [DataMember]
        public DateTime ModifyTime { get; set; }
        /// <summary>
        /// Human readable description of the organization
        /// </summary>
        [DataMember]
        public string OrgDisplayName { get; set; }
        /// <summary>
        /// Org ID of the organization the group was created within
        /// </summary>
        [DataMember]
        public string OrgId { get; set; }
        /// <summary>
        /// Short name of the organization the group was created within
        /// </summary>
        [DataMember]
        public string OrgName { get; set; }
    }

    /// <summary>
    /// Response relating to list of marked changes
    /// </summary>
    [DataContract]
    internal class GetGroupsResponse : IApiResponse
    {
        /// <summary>
        /// Array of Group objects relating to marked changes
        /// </summary>
        [DataMember]
        public IEnumerable<Group> Groups { get; set; }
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

    /// <summary>
    /// Response indicating a string when the last operation occurred
    /// </summary>
    [DataContract]
    internal class LastDirChangeResponse : IApiResponse
    {
        /// <summary>
        /// UTC date and time the last file operation occurred on the directory
        /// </summary>
        [DataMember]
        public DateTime LastUpdatedDateTime { get; set; }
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

    /// <summary>
    /// Response to login request
    /// </summary>
    [DataContract]
    internal class LoginResponse : IApiResponse
    {
        /// <summary>
        /// Account identifier of the authenticated member
        /// </summary>
        [DataMember]
        public string AccountId { get; set; }
        /// <summary>
        /// Boolean value of whether the temporary password should be changed on next login. If true, application should prompt the user to define a new account password. (always false if prior authentication was done via a ticket)
        /// </summary>
        [DataMember]
        public bool ChangePasswordOnNextLogin { get; set; }
        /// <summary>
        /// IP address from which the request originated
        /// </summary>
        [DataMember]
        public string CreatorIpAddress { get; set; }
        /// <summary>
        /// Current date and time of LANTALIA server UTC
        /// </summary>
        [DataMember]
        public DateTime CurrentTime { get; set; }
        /// <summary>
        /// Name of the server that generated the ticket (always empty for requests using standard username and password)
        /// </summary>
        [DataMember]
        public string HomeSite { get; set; }
        /// <summary>
        /// Method used to authenticate the user in this login ('ticket' or 'lantalia'; 'none' possible for guest logins)
        /// </summary>
        [DataMember]
        public string LastLoginMethod { get; set; }
        /// <summary>
        /// Date/time the user previously logged in
        /// </summary>
        [DataMember]
        public DateTime? LastLoginTime { get; set; }
        /// <summary>
        /// Protocol used in this transaction
        /// </summary>
        [DataMember]
        public string Protocol { get; set; }
        /// <summary>
        /// Ticket generated by the server; application should include this in all further requests
        /// </summary>
        [DataMember]
        public string Ticket { get; set; }
        /// <summary>
        /// Returns true for successful API call, or false for a failure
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
