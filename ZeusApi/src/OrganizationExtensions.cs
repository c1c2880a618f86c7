using System.Collections.Generic;
using System.Threading.Tasks;
using ZeusApi.LANTALIA;

namespace ZeusApi
{
    /// <summary>
    /// Each extension sends one named command with a flat string map through LantaliaPostAsync and
    /// returns an Organization built from the getorganization reply.
    /// </summary>
    public static class OrganizationExtensions
    {
        /// <summary>
        /// This will be used by a Backup Admin to add an organization for their clients.
        /// </summary>
        public static async Task<Organization> AddOrganizationAsync(this ZeusClient client, Organization organization)
        {
            var command = "setorganization";

            // Only title, short name, description and admin email come from the argument; every
            // license, login and type field is fixed here, so each new organization gets 100
            // collaboration licenses and 100 devices.
            var data = new Dictionary<string, string>
            {
                { "title", organization.Title },
                { "shortname", organization.ShortName },
                { "description", organization.Description ?? "" },
                { "systemandserviceemail", organization.AdminEmail },
                { "orgtagid", "ub3f981e6-173f-4b6c-a876-8bec9630159b" },
                { "orgAdminsCanLogin", "true" },
                { "usersCanLogin", "true" },
                { "guestsCanLogin", "false" },
                { "orgtype", "Customer" },
                { "licensetype", "Licensed" },
                { "guestlicensetype", "NOT_LICENSED" },
                { "collaborationlicensecount", "100" },
                { "visualizationlicensecount", "0" },
                { "devicecountlimit", "100" },
                { "maxsyncfolders", "0" },
                { "serveridnumber", "0" },
            };
            // Only the new id is read from this reply, so the result always reflects what the
            // server stored.
            var response = await client.LantaliaPostAsync<SetOrganizationResponse>(command, data);

            // If the command is valid, we will need to query the system again for the new LANTALIA's ID Number.
            return await client.GetOrganizationAsync(response.OrgId);
        }

        public static async Task<Organization> GetOrganizationAsync(this ZeusClient client, string orgId)
        {
            var command = "getorganization";

            var data = new Dictionary<string, string>
            {
                { "orgid", orgId }
            };

            var response = await client.LantaliaPostAsync<OrganizationResponse>(command, data);
            // The Organization is built from the response's Data payload.
            return new Organization(response.Data);
        }

        public static async Task<Organization> FindOrganizationAsync(this ZeusClient client, string orgShortName)
        {
            var command = "findspecificorganization";

            var data = new Dictionary<string, string>
            {
                { "shortname", orgShortName }
            };

            // Only the id is used from the search reply; the full record is fetched by id below.
            var response = await client.LantaliaPostAsync<FindOrganizationResponse>(command, data);

            // After finding the organization, we will now query that organization to ensure all the proper data is loaded.
            return await client.GetOrganizationAsync(response.OrgId);
        }
    }
}
