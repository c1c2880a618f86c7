using System;
using System.Runtime.Serialization;

namespace ZeusApi.LANTALIA
{
    /// <summary>
    /// Standard Api response
    /// </summary>
    [DataContract]
    internal class ApiResponse : IApiResponse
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
    /// Icon object relating to Zeus IoT Device
    /// </summary>
    [DataContract]
    internal class DeviceIcon
    {
        /// <summary>
        /// LANTALIA filespace id where this image is stored
        /// </summary>
        [DataMember]
        public string FilespaceId { get; set; }
        /// <summary>
        /// LANTALIA filespace short name where the image is stored
        /// </summary>
        [DataMember]
        public string FilespaceShortName { get; set; }
        /// <summary>
        /// Path on LANTALIA where the image is stored
        /// </summary>
        [DataMember]
        public string Path { get; set; }
        /// <summary>
        /// Organization Shortname
        /// </summary>
        [DataMember]
        public string OrgShortName { get; set; }
        /// <summary>
        /// Title of the image
        /// </summary>
        [DataMember]
        public string Title { get; set; }
    }

    /// <summary>
    /// Device object relating to Zeus IoT Devices
    /// </summary>
    [DataContract]
    class Device
    {
        /// <summary>
        /// Asset number for this Device
        /// </summary>
        [DataMember]
        public string AssetNumber { get; set; }
        /// <summary>
        /// Comma delimited list of commands supported by this Device Type
        /// </summary>
        [DataMember]
        public string Commands { get; set; }
        /// <summary>
        /// The Unique identifier for this Device
        /// </summary>
        [DataMember]
        public string DeviceId { get; set; }
        /// <summary>
        /// The Description of this Device
        /// </summary>
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// The Username of the person who owns this device
        /// </summary>
        [DataMember]
        public string Owner { get; set; }
        /// <summary>
        /// The Serial Number for this Device
        /// </summary>
        [DataMember]
        public string SerialNumber { get; set; }
        /// <summary>
        /// Status of this Device
        /// </summary>
        [DataMember]
        public DeviceStatus Status { get; set; }
        /// <summary>
        /// The Device Type Shortname for this Device. Every Device must have a Parent Device Type.
        /// </summary>
        [DataMember]
        public string DeviceType { get; set; }
        /// <summary>
        /// The Unique Identifier for the Device Type for this Device. Every Device must have a Parent Device Type.
        /// </summary>
        [DataMember]
        public string DeviceTypeId { get; set; }
        /// <summary>
        /// This object contains the information for the Small Icon for this Device. This will inherit its small icon from the Parent Device Type)
        /// </summary>
        [DataMember]
        public DeviceIcon SmallIcon { get; set; }
        /// <summary>
        /// This object contains the information for the Large Icon for this Device. This will inherit its large icon from the Parent Device Type)
        /// </summary>
        [DataMember]
        public DeviceIcon LargeIcon { get; set; }
        /// <summary>
        /// True if the member has been granted the Organization Administration role for the specified organization
        /// </summary>
        [DataMember]
        public bool OrgAdmin { get; set; }
        /// <summary>
        /// The Unique identifier for the organization to which the member belongs
        /// </summary>
        [DataMember]
        public string OrgId { get; set; }
        /// <summary>
        /// The Organization Shortname to which the Device belongs
        /// </summary>
        [DataMember]
        public string OrgShortName { get; set; }
        /// <summary>
        /// The Organization Name to which the Device belongs
        /// </summary>
        [DataMember]
        public string OrgName { get; set; }
        /// <summary>
        /// The Organization Title to which the Device belongs
        /// </summary>
        [DataMember]
        public string OrgTitle { get; set; }
        /// <summary>
        /// Which this is field is true, the DeviceLogin will be should in the list of devices on the Gyrotrack website
        /// </summary>
        [DataMember]
        public bool LoginEnabled { get; set; }
        /// <summary>
        /// Time zone for this device.
        /// </summary>
        [DataMember]
        public string TimeZone { get; set; }
        /// <summary>
        /// UTC time of when the DeviceLogin was created
        /// </summary>
        [DataMember]
        public string CreateTime { get; set; }
        /// <summary>
        /// The userName of the member who created this DeviceLogin
        /// </summary>
        [DataMember]
        public string CreateMember { get; set; }
        /// <summary>
        /// UTC time of when the member was last modified. Null is no modify time exists.
        /// </summary>
        [DataMember]
        public string ModifyTime { get; set; }
        /// <summary>
        /// The userName of the member who last modified this DeviceLogin
        /// </summary>
        [DataMember]
        public string ModifyMember { get; set; }
        /// <summary>
        /// Shortname of the Device
        /// </summary>
        [DataMember]
        public string ShortName { get; set; }     


        /// <summary>
        /// Indicates whether the member is allowed to log in to the organization without a username or password
        /// </summary>
        [DataMember]
        public bool AuthorizeAnonymousAccess { get; set; }
        /// <summary>
        /// indicates whether the member is allowed to create new organizations within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool SiteCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to create new Gyrotrack pages within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool PageCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to create new Gyroweb grids within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool FileSpaceCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to create new Gyrotrack forums within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool ForumCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to create new Calendar folders within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool CalendarCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to create new lists within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool TagListCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to create new groups within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool ManageGroups { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to add new members or associate existing members to an organization within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool AddMembers { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to edit existing members within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool EditMembers { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to remove existing members from an organization within the scope of the organization profile holding this role
        /// </summary>
        [DataMember]
        public bool RemoveMembers { get; set; }
        /// <summary>
        /// The account will be treated as expired after this date
        /// </summary>
        [DataMember]
        public string ExpirationTime { get; set; }
        /// <summary>
        /// Account will be treated as disabled after this date
        /// </summary>
        [DataMember]
        public string DisableTime { get; set; }
        /// <summary>
        /// Account will be automatically deleted after this date
        /// </summary>
        [DataMember]
        public string DeleteTime { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to access the File Manager tool.
        /// </summary>
        [DataMember]
        public bool SpaceManagement { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to perform theme creation or management
        /// </summary>
        [DataMember]
        public bool ThemeCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to perform organization creation or management
        /// </summary>
        [DataMember]
        public bool OrganizationCreator { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to perform custom application management
        /// </summary>
        [DataMember]
        public bool CustomApplicationManager { get; set; }
        /// <summary>
        /// Indicates whether the member has role quickshare, which indicates whether user is allowed to send out grid invitations via email (Plus special permissions for use from web UI not exposed in APIs.)
        /// </summary>
        [DataMember]
        public bool QuickShare { get; set; }
        /// <summary>
        /// Indicates whether the member will be required to change their login password on the next login
        /// </summary>
        [DataMember]
        public bool ChangePasswordOnNextLogin { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to perform Device API commands.
        /// </summary>
        [DataMember]
        public bool DeviceManager { get; set; }
        /// <summary>
        /// Indicates whether the member is allowed to perform Mountpoint API commands.
        /// </summary>
        [DataMember]
        public bool MountpointManager { get; set; }
        /// <summary>
        /// Indicates whether Minder supports Ntrip
        /// </summary>
        [DataMember]
        public bool NtripServer { get; set; }
        /// <summary>
        /// How long to keep old status updates default=30D minimum=1D maximum=90D
        /// </summary>
        [DataMember]
        public string StatusUpdateRetentionInterval { get; set; }
        /// <summary>
        /// The method the member used to last login (password, api, clientapp, etc)
        /// </summary>
        [DataMember]
        public string LastLoginMethod { get; set; }
        /// <summary>
        /// The date of the members last login
        /// </summary>
        [DataMember]
        public DateTime? LastLoginTime { get; set; }
        /// <summary>
        /// Timezone offset in minutes
        /// </summary>
        [DataMember]
        public int TimezoneOffset { get; set; }

    }

}
