namespace ZeusApi
{
    /// <summary>
    /// Entity relating to Cloud file changes
    /// </summary>
    public class CloudFileChangeEntry
    {
        /// <summary>
        /// Path of file or folder
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// CloudFile object relating change
        /// </summary>
        public CloudFile FileInfo { get; set; }
    }
}
