using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZeusApi
{
    public static class FilespaceExtensions
    {
        /// <summary>
        /// Retrieves all filespaces in an organization account. The filespace details can then be changed using SetFilespaceAsync. To find the
        /// OrganizationId value, use OrganizationsAsync method.
        /// </summary>
        /// <param name="client">The Zeus client object</param>
        /// <param name="OrganizationId">The organization id (guid) value</param>
        /// <returns>An enumerable list of filespace objects</returns>
        public static async Task<IEnumerable<Filespace>> GetFilespacesAsync(this ZeusClient client, string OrganizationId)
        {
            // Query is sent as form-style key/value pairs; the orgid key carries the organization
            // id as given, null included.
            var response = await client.LantaliaPostAsync<LANTALIA.GetFilespacesResponse>("getfilespaces", new System.Collections.Generic.Dictionary<string, string>
            {
                { "orgid", OrganizationId }
            });
            // The result is a deferred Select, so each enumeration builds new Filespace objects
            // from the response again.
            return response.Filespaces.Select(f => new Filespace(f));
        }

        /// <summary>
        /// Retrieves the details of a single filespace.
        /// </summary>
        /// <param name="client">The Zeus client object</param>
        /// <param name="filespaceId">The filespaceid (guid) value</param>
        /// <returns>An object containg details of the filespace</returns>
        public static async Task<Filespace> GetFilespaceAsync(this ZeusClient client, string filespaceId)
        {
            var response = await client.LantaliaPostAsync<LANTALIA.FilespaceResponse>("getfilespace", new System.Collections.Generic.Dictionary<string, string>
            {
                { "filespaceid", filespaceId }
            });
            // The reply to getfilespace is read as a single filespace record.
            return new Filespace(response);
        }
        /// <summary>
        /// Adds a new filespace to an organization account and grants all users Editor access. The OrganizationId value must be known, and further
        /// access rights can be adjusted using GetResourceAclEntriesAsync (which will return the Resource Id of the newly created filespace.)
        /// </summary>
        /// <param name="client">The Zeus client object</param>
        /// <param name="filespace">The filespace object containing information about the new filespace. Only the ShortName, Title and 
        /// Description properties need to be set - the other fields will be filled in.
        /// </param>
        /// <returns>An object containg details of the filespace which has been created.</returns>
        public static async Task<Filespace> AddFilespaceAsync(this ZeusClient client, Filespace filespace)
        {
            // Both arguments are dereferenced below, so a null fails here before any request is
            // sent.
            if (client == null || filespace == null)
                throw new ArgumentNullException();
            // Description may be empty but not null, while ShortName and Title need visible text.
            if (string.IsNullOrWhiteSpace(filespace.ShortName) || string.IsNullOrWhiteSpace(filespace.Title) || filespace.Description == null)
                throw new ArgumentException();

            // setfilespace with no filespace id creates the area; only its new FilespaceId is used
            // from the reply.
            var response = await client.LantaliaPostAsync<LANTALIA.FilespaceResponse>("setfilespace", new System.Collections.Generic.Dictionary<string, string>
            {
                { "orgid", filespace.OrganizationId },
                { "shortname", filespace.ShortName },
                { "title", filespace.Title },
                { "description", filespace.Description }
            });
            // Re-reading the filespace fills in OrganizationId and FilespaceId, which the caller's
            // object may lack.
            var newFilespace = await FilespaceExtensions.GetFilespaceAsync(client, response.FilespaceId);
            // From here the returned object is the server copy; the caller's instance is left
            // unchanged.
            filespace = newFilespace;

            // All Users should have full access for other tools to manipulate
            var groups = await GroupExtensions.GetGroupsAsync(client, filespace.OrganizationId);
            // The group is matched by the exact name AllUsers; an organization without it gets the
            // filespace with only the entries the service set on creation.
            var allUsers = groups.FirstOrDefault(g => g.GroupName == "AllUsers");
            // AppendToExistingACL keeps any entries the service set on creation and adds the
            // AllUsers Editor entry beside them.
            if (allUsers != null)
            {
                await client.LantaliaPostAsync<LANTALIA.ApiResponse>("putresourceacl", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "resourceid", filespace.FilespaceId },
                    { "aclentry", allUsers.GroupId },
                    { "aclentrytype", "Group" },
                    { "aclentrylevel", "Editor" },
                    { "AppendToExistingACL", "true" }
                });
            }
            return filespace;

        }
        /// <summary>
        /// Deletes an existing filespace from an organization account. All files in the filepace will be deleted. 
        /// </summary>
        /// <param name="client">The Zeus client object</param>
        /// <param name="filespaceId">The Id of the filespace to delete. The filespace does not have to be connected to the account.</param>
        /// <returns>Nothing</returns>
        public static async Task DeleteFilespaceAsync(this ZeusClient client, string filespaceId)
        {
            // The reply is awaited only so that service errors surface; its content is unused.
            var response = await client.LantaliaPostAsync<LANTALIA.FilespaceResponse>("deletefilespace", new System.Collections.Generic.Dictionary<string, string>
            {
                { "filespaceid", filespaceId }
            });
        }
        /// <summary>
        /// Reads activity of the filespace the client is bound to, not a passed id. limit defaults
        /// to 100 entries. A fromEventId takes precedence over fromDate; one of the two is
        /// required.
        /// </summary>
        public static async Task<IEnumerable<CloudActivity>> GetFilespaceActivityAsync(this ZeusClient client, FilespaceActivityOrder order, DateTime? fromDate, string fromEventId = null, int limit = 100)
        {
            // Without a bound filespace the call is treated as unauthorized rather than as a bad
            // argument.
            if (string.IsNullOrWhiteSpace(client.FilespaceId))
            {
                throw new ZeusApiUnauthorizedException();
            }
            Dictionary<string, string> parameters = new Dictionary<string, string>
                {
                    { "filespaceid", client.FilespaceId },
                    { "limit", limit.ToString() },
                    { "orderdirection", (order == FilespaceActivityOrder.FromPresentToPast) ? "desc":"asc" } };
            
            if (!string.IsNullOrWhiteSpace(fromEventId))
            {
                parameters.Add("sinceeventid", fromEventId);
            }
            else if (fromDate.HasValue)
            {
                // The date is sent in the service's own time format, so it must pass through
                // FormatLantaliaTime.
                parameters.Add("sincecreatetime", client.FormatLantaliaTime(fromDate.Value));
            }
            else
            {
                // Reached only when neither a usable event id nor a date was given.
                throw new ArgumentNullException("fromDate");
            }
            var entries = new List<CloudActivity>();
            var response = await client.LantaliaPostAsync<LANTALIA.ActivityResponse>("getfilespaceactivity", parameters);
            foreach (var entry in response.Data)
            {
                var path = "";
                // Modified is the default, so any operation not matched in the switch is reported
                // as a modification with an empty path.
                CloudActivity act = new CloudActivity
                {
                    Username = entry.ShortName,
                    Time = client.ConvertFromLantaliaTime(entry.EventTime),
                    IsFolder = entry.PathType == ZeusApi.LANTALIA.ActivityPathType.Folder,
                    FileSize = entry.Size,
                    EventId = entry.EventId,
                    Activity = CloudActivityType.Modified
                };
                switch(entry.Operation)
                {
                    case ZeusApi.LANTALIA.ActivityOperationType.New:
                        act.Activity = CloudActivityType.Added;
                        path = entry.PathAfter;
                        break;
                    case ZeusApi.LANTALIA.ActivityOperationType.Update:
                        // An update with no previous path is reported as an undelete.
                        if(string.IsNullOrWhiteSpace(entry.PathBefore))
                        {
                            act.Activity = CloudActivityType.Undeleted;
                        } else
                        {
                            act.Activity = CloudActivityType.Modified;
                        }
                        path = entry.PathAfter;
                        break;
                    case ZeusApi.LANTALIA.ActivityOperationType.Delete:
                        act.Activity = CloudActivityType.Deleted;
                        // Deletions have no path after the event, so the name comes from the path
                        // before it.
                        path = entry.PathBefore;
                        break;
                    case ZeusApi.LANTALIA.ActivityOperationType.Rename:
                        // Same parent folder, compared ignoring case, means only the name changed;
                        // otherwise the item moved.
                        if(client.GetPathname(entry.PathBefore).Equals(client.GetPathname(entry.PathAfter), StringComparison.OrdinalIgnoreCase))
                        {
                            act.Activity = CloudActivityType.Renamed;
                        } else
                        {
                            act.Activity = CloudActivityType.Moved;
                        }
                        path = entry.PathAfter;
                        break;
                    case ZeusApi.LANTALIA.ActivityOperationType.Copy:
                        act.Activity = CloudActivityType.Copied;
                        path = entry.PathAfter;
                        break;
                    // A move into this filespace from another appears here as an addition.
                    case ZeusApi.LANTALIA.ActivityOperationType.CrossFilespaceMoveDestination:
                        act.Activity = CloudActivityType.Added;
                        path = entry.PathAfter;
                        break;
                    // A move out of this filespace appears here as a deletion, named by its old
                    // path.
                    case ZeusApi.LANTALIA.ActivityOperationType.CrossFilespaceMoveSource:
                        act.Activity = CloudActivityType.Deleted;
                        path = entry.PathBefore;
                        break;
                }
                // path is empty when the operation was not matched, so both name and path come from
                // an empty string.
                act.FileName = client.GetFilename(path);
                act.FilePath = client.GetPathname(path);
                entries.Add(act);
            }
            return entries;
        }
    }
}
