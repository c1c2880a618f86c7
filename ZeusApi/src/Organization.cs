/*
 * Holds an organization's title, short name, description, id and admin email, set by callers or
 * copied from a LANTALIA organization record.
 */
namespace ZeusApi
{
    public class Organization
    {
        /// <summary>
        /// Every property stays null until the caller sets it.
        /// </summary>
        public Organization()
        {

        }

        internal Organization(ZeusApi.LANTALIA.Organization lantaliaOrg)
        {
            Title = lantaliaOrg.Title;
            ShortName = lantaliaOrg.ShortName;
            Description = lantaliaOrg.Description;
            OrgId = lantaliaOrg.OrgId;
            // AdminEmail comes from the record's SystemAndServiceEmail field.
            AdminEmail = lantaliaOrg.SystemAndServiceEmail;
        }

        public string Title { get; set; }

        public string ShortName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A unique Id created by Zeus server.
        /// </summary>
        public string OrgId { get; set; }

        public string AdminEmail { get; set; }
    }
}
