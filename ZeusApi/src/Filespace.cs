namespace ZeusApi
{
    /// <summary>
    /// Client-side view of a filespace, built either from service data or by the caller as input to
    /// AddFilespaceAsync.
    /// </summary>
    public class Filespace
    {
        /// <summary>
        /// Used by callers filling in ShortName, Title and Description before adding a new
        /// filespace.
        /// </summary>
        public Filespace() { }

        /// <summary>
        /// Copies only the fields the service returns for a filespace; every property is taken from
        /// the LANTALIA object, with OrgId mapped to OrganizationId.
        /// </summary>
        internal Filespace(LANTALIA.Filespace lantaliaFilespace)
        {
            ShortName = lantaliaFilespace.ShortName;
            Title = lantaliaFilespace.Title;
            Description = lantaliaFilespace.Description;
            FilespaceId = lantaliaFilespace.FilespaceId;
            OrganizationId = lantaliaFilespace.OrgId;
        }
        /// <summary>
        /// A brief name for the filespace.
        /// </summary>
        public string ShortName { get; set; }
        /// <summary>
        /// The title (full long name) of the filespace.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// A brief description of the filespace.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// The id (guid) of the filespace. Leave this blank when setting values for a new filespace, it will be filled in automatically.
        /// </summary>
        public string FilespaceId { get; set; }
        /// <summary>
        /// The id (guid) of the organization that contains the filespace. 
        /// </summary>
        public string OrganizationId { get; set; }
    }
}
