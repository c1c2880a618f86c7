using System;

namespace ZeusApi
{
    /// <summary>
    /// Details of one organization member, either read from the service or filled in by the caller
    /// when creating an account.
    /// </summary>
    public class Member
    {
        /// <summary>
        /// Used when the caller fills in fields for a new account, including Password.
        /// </summary>
        public Member() { }
        /// <summary>
        /// Password is never set here, so members read from the service always have a null
        /// Password. EmailAddress maps to Email, LoginEnabled to Enabled and OrgAdmin to
        /// Administrator, so the names differ from the service record. LastLoginTime stays
        /// nullable, so a member who has never connected can carry no time at all.
        /// </summary>
        internal Member(LANTALIA.Member lantaliaMember)
        {
            FirstName = lantaliaMember.FirstName;
            LastName = lantaliaMember.LastName;
            ShortName = lantaliaMember.ShortName;
            Email = lantaliaMember.EmailAddress;
            MemberId = lantaliaMember.MemberId;
            Enabled = lantaliaMember.LoginEnabled;
            Administrator = lantaliaMember.OrgAdmin;
            OrganizationId = lantaliaMember.OrgId;
            OrganizationShortName = lantaliaMember.OrgShortName;
            LastLoginTime = lantaliaMember.LastLoginTime;
        }
        /// <summary>
        /// The first name of the member.
        /// </summary>
        public string FirstName { get; set; }
        /// <summary>
        /// The last name of the member.
        /// </summary>
        public string LastName { get; set; }
        /// <summary>
        /// The username for the member. Use this property when setting the Username property for a new Account object.
        /// </summary>
        public string ShortName { get; set; }
        /// <summary>
        /// (optional) The password for the member's account. Use this property when creating a new Account.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// The id (guid) of the member. Use this property to uniquely identify a member account.
        /// </summary>
        public string MemberId { get; set; }
        /// <summary>
        /// The email address of the member
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Set to true to enable the account.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Set to true if the member is an organization administrator.
        /// </summary>
        public bool Administrator { get; set; }
        /// <summary>
        /// The id (guid) of the organization that the member belongs to. Use this property when creating a new Account.
        /// </summary>
        public string OrganizationId { get; set; }
        /// <summary>
        /// The shortname for the organization. Use this value when creating a new Account.
        /// </summary>
        public string OrganizationShortName { get; set; }
        /// <summary>
        /// The last date and time that this account made a connection to the cloud.
        /// </summary>
        public DateTime? LastLoginTime { get; set; }
    }
}
