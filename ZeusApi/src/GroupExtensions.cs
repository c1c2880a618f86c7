using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZeusApi
{
    public static class GroupExtensions
    {
        /// <summary>
        /// Retrieves the groups connected to an organization.
        /// </summary>
        /// <param name="client">The Zeus client object</param>
        /// <param name="organizationId">The id of the organization to retrieve groups from. Use OrganizationsAsync to find this value.</param>
        /// <returns>An enumerable list of group objects.</returns>
        public static async Task<IEnumerable<Group>> GetGroupsAsync(this ZeusClient client, string organizationId)
        {
            // The action name is sent as getGroups, with the orgid key holding the organization
            // id.
            var response = await client.LantaliaPostAsync<LANTALIA.GetGroupsResponse>("getGroups", new System.Collections.Generic.Dictionary<string, string>
            {
                { "orgid", organizationId }
            });
            // Deferred Select: each enumeration of the result creates fresh Group objects, so
            // filtering by GroupName runs over new copies.
            return response.Groups.Select(g => new Group(g));
        }
    }
}
