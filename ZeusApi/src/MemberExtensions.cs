using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZeusApi.LANTALIA;

namespace ZeusApi
{
    /// <summary>
    /// Extension methods for creating, updating, retrieving and deleting members.
    /// </summary>
    public static class MemberExtensions
    {
        /// <summary>
        /// Creates a new member using the settings and credentials of the ZeusClient
        /// </summary>
        /// <param name="client">The ZeusClient used for authentication</param>
        /// <param name="Member">The settings of the Member to be added</param>
        /// <returns>Returns 
        /// <see cref="Member"/> 
        /// the Member created</returns>
        public static async Task<Member> AddMemberAsync(this ZeusClient client, Member Member)
        {
            // The single Administrator flag is sent as every admin-related permission below, so a
            // member is either granted all of them or none.
            string isAdmin = Member.Administrator.ToString();

            // Country, time zone, licence type, device manager and quick share are fixed here;
            // callers cannot choose them when creating a member.
            SetMemberResponse response = await client.LantaliaPostAsync<SetMemberResponse>("setmember", new Dictionary<string, string>()
            {             
                {"orgid", Member.OrganizationId},
                {"firstname" , Member.FirstName},
                {"lastname" , Member.LastName},
                {"shortname", Member.ShortName},
                {"password" , Member.Password},
                {"emailAddress", Member.Email},
                {"type", "User"},
                {"licensetype", MemberLicenseType.Collaboration_License.ToString()},
                {"country", "US"},
                {"timeZone","US/Pacific"},
                {"deviceManager","true"},
                {"quickShare" , "true"},
                {"loginEnabled", Member.Enabled.ToString()},
                {"orgAdmin" , isAdmin },
                {"authorizeAnonymousAccess" , isAdmin },
                {"manageGroups" , isAdmin },
                {"addMembers" , isAdmin },
                {"editMembers" , isAdmin },
                {"removeMembers" , isAdmin },
                {"spacemanagement" , isAdmin }
            });

            // The setmember response supplies only the new id, so the full member is fetched
            // again; this costs a second request per add.
            Member createdmember = await GetMemberAsync(client, response.MemberId);
            return createdmember;
        }

        /// <summary>
        /// Updates the settings of Member asynchronously
        /// </summary>
        /// <param name="client">The ZeusClient used for authentication</param>
        /// <param name="Member">The settings of the Member to be updated</param>
        /// <returns>Returns
        /// <see cref="Member"/> 
        /// the Member that was updated</returns>
        public static async Task<Member> UpdateMemberAsync(this ZeusClient client, Member Member)
        {

            string isAdmin = Member.Administrator.ToString();

            // The required fields and permission flags are always sent, so an update also resets
            // licence, device manager, quick share and all admin rights.
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                {"memberid", Member.MemberId},
                {"licensetype",MemberLicenseType.Collaboration_License.ToString()},
                {"deviceManager","true"},
                {"quickShare" , "true"},
                {"loginEnabled", Member.Enabled.ToString()},
                {"orgAdmin" , isAdmin },
                {"authorizeAnonymousAccess" , isAdmin },
                {"manageGroups" , isAdmin },
                {"addMembers" , isAdmin },
                {"editMembers" , isAdmin },
                {"removeMembers" , isAdmin },
                {"spacemanagement" , isAdmin }
            };

            // Optional fields go through AddParameter, unlike the fixed entries above, so that
            // unset values can be handled separately from the required ones.
            parameters.AddParameter("firstname", Member.FirstName);
            parameters.AddParameter("lastname", Member.LastName);
            parameters.AddParameter("shortname", Member.ShortName);
            parameters.AddParameter("password", Member.Password);
            // This key is lowercase "emailaddress", while AddMemberAsync sends "emailAddress".
            parameters.AddParameter("emailaddress", Member.Email);

            SetMemberResponse response = await client.LantaliaPostAsync<SetMemberResponse>("setmember", parameters);

            // The member is read back by the id the server returns rather than the id passed in.
            Member updatedMember = await GetMemberAsync(client, response.MemberId);
            return updatedMember;
        }

        /// <summary>
        /// Gets the settings of a Member thats been added to a client account asynchronously
        /// </summary>
        /// <param name="client">The ZeusClient used for authentication</param>
        /// <param name="memberId">The memberid of a Member that currently exists on the client account</param>
        /// <returns>Returns 
        /// <see cref="Member"/> 
        /// the Member with the settings requested</returns>
        public static async Task<Member> GetMemberAsync(this ZeusClient client, string memberId = null)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            // A null id sends getmember with no memberid at all, so the server decides which
            // member is returned.
            if (memberId != null)
            {
                data.Add("memberid", memberId);
            }

            ZeusApi.LANTALIA.MemberResponse response = await client.LantaliaPostAsync<ZeusApi.LANTALIA.MemberResponse>("getmember", data);

            return new Member(response.Data);
        }

        /// <summary>
        /// Deletes a Member asynchronously.
        /// </summary>
        /// <param name="client">The ZeusClient used for authentication</param>
        /// <param name="memberId">The unique memberid assigned to a Member on Zeus</param>
        /// <returns></returns>
        public static async Task DeleteMemberAsync(this ZeusClient client, string memberId)
        {
            // The response is received only so that a failing call surfaces through LantaliaPostAsync;
            // its content is not used.
            ZeusApi.LANTALIA.MemberResponse response = await client.LantaliaPostAsync<ZeusApi.LANTALIA.MemberResponse>("deletemember", new Dictionary<string, string>()
            {
                {"memberid", memberId}
            });
            
        }

        /// <summary>
        /// Gets an organizations members asynchronously. 
        /// </summary>
        /// <param name="client">The ZeusClient used for authentication</param>
        /// <param name="organizationId">The clients organizationId</param>
        /// <returns>Returns
        /// <see cref="IEnumerable{T}"/> 
        /// of all members in an organization</returns>
        public static async Task<IEnumerable<Member>> GetMembersAsync(this ZeusClient client, string organizationId)
        {
            var request = await client.LantaliaPostAsync<GetMembersResponse>("getmembers", new Dictionary<string, string>() {
                {"orgid" , organizationId }
                });

            // Select is deferred, so Member objects are built each time the returned sequence is
            // enumerated.
            var members = request.Members.Select(m => new Member(m));
            return members;
        }
    }
}
