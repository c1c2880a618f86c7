/*
 * Defines the data contracts and enums that LANTALIA responses map onto. Every response class here
 * implements IApiResponse, carrying Success, ErrorId and Message beside its payload. That payload
 * is a nested record (Device, Member, Organization), an identifier returned by a set call, a list
 * with license counts, or a few flat fields. Most properties map by their own names; BlackBerryPin
 * and MemberType use explicit wire names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ZeusApi.LANTALIA;

namespace ZeusApi.LANTALIA
{
	/// <summary>
	/// Members have no explicit values, so File is 0 and Folder is 1; reordering them changes any
	/// numeric value that maps onto them.
	/// </summary>
	public enum ActivityPathType
	{
		File,
		Folder
	}
  
	/// <summary>
	/// Values run 0 through 6 in declaration order, so adding members at the end keeps existing
	/// numbers stable.
	/// </summary>
	public enum ActivityOperationType
	{
		New,
		Update,
		Delete,
		Rename,
		Copy,
		CrossFilespaceMoveDestination,
		CrossFilespaceMoveSource
	}

	/// <summary>
	/// Member record as the service returns it; creation, modification, expiration, disable and
	/// delete times stay raw strings, while LastLoginTime is the only typed time.
	/// </summary>
	[DataContract]
	internal class Member
	{
		#region members
		[DataMember]
		public string FirstName { get; set; }

		[DataMember]
		public string LastName { get; set; }

		[DataMember]
		public string MemberId { get; set; }

		[DataMember]
		public string Address { get; set; }

		/// <summary>
		/// The contract name is bbpin rather than the property name, so the property can be renamed
		/// freely but changing Name alters what is read and written.
		/// </summary>
		[DataMember(Name = "bbpin")]
		public string BlackBerryPin { get; set; }

		[DataMember]
		public string Comments { get; set; }

		/// <summary>
		/// Not_Licensed is the 0 member of MemberLicenseType, so it is also the value of an unset
		/// field.
		/// </summary>
		[DataMember]
		public MemberLicenseType LicenseType { get; set; }

		[DataMember]
		public string Country { get; set; }

		[DataMember]
		public string Division { get; set; }

		[DataMember]
		public string EmailAddress { get; set; }

		[DataMember]
		public int GmtOffset { get; set; }

		[DataMember]
		public string HomeSite { get; set; }

		[DataMember]
		public string PhoneNumbers { get; set; }

		[DataMember]
		public string Sms { get; set; }

		[DataMember]
		public bool OrgAdmin { get; set; }

		[DataMember]
		public string OrgId { get; set; }

		[DataMember]
		public string OrgShortName { get; set; }

		[DataMember]
		public string OrgTitle { get; set; }

		[DataMember]
		public bool LoginEnabled { get; set; }

		/// <summary>
		/// Serialized under the name type; an unset value is MemberType.Default, the 0 member.
		/// </summary>
		[DataMember(Name = "type")]
		public MemberType MemberType { get; set; }

		[DataMember]
		public string TimeZone { get; set; }

		[DataMember]
		public string CreateTime { get; set; }

		[DataMember]
		public string CreateMember { get; set; }

		[DataMember]
		public string ModifyTime { get; set; }

		[DataMember]
		public string ModifyMember { get; set; }

		[DataMember]
		public string ShortName { get; set; }

		[DataMember]
		public bool AuthorizeAnonymousAccess { get; set; }

		[DataMember]
		public bool SiteCreator { get; set; }

		[DataMember]
		public bool PageCreator { get; set; }

		[DataMember]
		public bool FileSpaceCreator { get; set; }

		[DataMember]
		public bool ForumCreator { get; set; }

		[DataMember]
		public bool CalendarCreator { get; set; }

		[DataMember]
		public bool TagListCreator { get; set; }

		[DataMember]
		public bool ManageGroups { get; set; }

		[DataMember]
		public bool AddMembers { get; set; }

		[DataMember]
		public bool EditMembers { get; set; }

		[DataMember]
		public bool RemoveMembers { get; set; }

		[DataMember]
		public string ExpirationTime { get; set; }

		[DataMember]
		public string DisableTime { get; set; }

		[DataMember]
		public string DeleteTime { get; set; }

		[DataMember]
		public bool SpaceManagement { get; set; }

		[DataMember]
		public bool ThemeCreator { get; set; }

		[DataMember]
		public bool OrganizationCreator { get; set; }

		[DataMember]
		public bool CustomApplicationManager { get; set; }

		[DataMember]
		public bool QuickShare { get; set; }

		[DataMember]
		public bool ChangePasswordOnNextLogin { get; set; }

		[DataMember]
		public bool DeviceManager { get; set; }

		[DataMember]
		public bool MountpointManager { get; set; }

		[DataMember]
		public bool NtripServer { get; set; }


		[DataMember]
		public string StatusUpdateRetentionInterval { get; set; }


		[DataMember]
		public string LastLoginMethod { get; set; }

		/// <summary>
		/// Nullable, so a missing login time stays null instead of DateTime.MinValue.
		/// </summary>
		[DataMember]
		public DateTime? LastLoginTime { get; set; }

		[DataMember]
		public int TimezoneOffset { get; set; }

		#endregion
	}

	internal enum MemberLicenseType
	{
		Not_Licensed,
		Collaboration_License,
		Visualization_License
	}

	public enum MemberType
	{
		Default,
		User,
		Server,
		Device,
		Guest
	}

	/// <summary>
	/// Pending is 0, so it is the value of any DeviceStatus left unset.
	/// </summary>
	public enum DeviceStatus
	{
		Pending,
		Registered,
		Denied
	}

	internal enum OrganizationLicenseType
	{
		Licensed,
		Trial
	}

	internal enum OrganizationType
	{
		Customer,
		Dealer,
		Partner,
		Internal
	}

	/// <summary>
	/// Wraps a single Device in Data together with the shared status fields.
	/// </summary>
	[DataContract]
	internal class DeviceResponse : IApiResponse
	{
		[DataMember]
		public Device Data { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	/// <summary>
	/// The set response returns only the affected identifier, not the full record.
	/// </summary>
	[DataContract]
	internal class SetDeviceResponse : IApiResponse
	{
		[DataMember]
		public string DeviceId { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	/// <summary>
	/// FindDevicesAsync reads this shape from the dashboard call; the two license counts sit beside
	/// the device list.
	/// </summary>
	[DataContract]
	internal class GetDevicesResponse : IApiResponse
	{
		[DataMember]
		public int DeviceLicenseCount { get; set; }
		[DataMember]
		public int DeviceLicenseUsed { get; set; }
		/// <summary>
		/// FindDevicesAsync counts these with Count() and then requests each one again by DeviceId
		/// to get the full record.
		/// </summary>
		[DataMember]
		public IEnumerable<Device> Devices { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	internal class MemberResponse : IApiResponse
	{
		[DataMember]
		public Member Data { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	internal class SetMemberResponse : IApiResponse
	{
		[DataMember]
		public string MemberId { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	/// <summary>
	/// Same shape as GetDevicesResponse, with collaboration license counts in place of device
	/// license counts.
	/// </summary>
	[DataContract]
	internal class GetMembersResponse : IApiResponse
	{
		[DataMember]
		public int CollaborationLicenseCount { get; set; }
		[DataMember]
		public int CollaborationLicenseUsed { get; set; }
		[DataMember]
		public IEnumerable<Member> Members { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	internal class OrganizationResponse : IApiResponse
	{
		[DataMember]
		public Organization Data { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	[DataContract]
	internal class SetOrganizationResponse : IApiResponse
	{
		[DataMember]
		public string OrgId { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	/// <summary>
	/// Gives the organization's id, short name and title as flat fields rather than a nested
	/// Organization.
	/// </summary>
	[DataContract]
	internal class FindOrganizationResponse : IApiResponse
	{
		[DataMember]
		public string OrgId { get; set; }
		[DataMember]
		public string ShortName { get; set; }
		[DataMember]
		public string Title { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}
	
	/// <summary>
	/// Reports the stored entry's id and path after an upload.
	/// </summary>
	[DataContract]
	internal class PutResponse : IApiResponse
	{
		[DataMember]
		public string EntryId { get; set; }
		[DataMember]
		public string Path { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorId { get; set; }
		[DataMember]
		public string Message { get; set; }
	}

	/// <summary>
	/// Common status contract implemented by every response class here, letting callers check
	/// Success and read ErrorId and Message without knowing the payload type.
	/// </summary>
	internal interface IApiResponse
	{
		bool Success { get; set; }
		string ErrorId { get; set; }
		string Message { get; set; }
	}
}
