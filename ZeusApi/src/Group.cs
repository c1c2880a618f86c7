namespace ZeusApi
{
    /// <summary>
    /// A user group of an organization; only its id and name are kept.
    /// </summary>
    public class Group
    {
        public Group() { }
        /// <summary>
        /// Copies the id and name from the service record.
        /// </summary>
        internal Group(LANTALIA.Group lantaliaGroup)
        {
            GroupId = lantaliaGroup.GroupId;
            GroupName = lantaliaGroup.GroupName;
        }
        /// <summary>
        /// The id of the group.
        /// </summary>
        public string GroupId { get; set; }
        /// <summary>
        /// The shortname for the group
        /// </summary>
        public string GroupName { get; set; }
    }
}
