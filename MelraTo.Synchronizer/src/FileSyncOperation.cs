/*
 * Holds one sync operation's kind, cloud path and completion percentage as plain settable
 * properties.
 */
namespace MelraTo.Synchronizer
{
    public class FileSyncOperation
    {
        public FileSyncOperationKind Kind { get; set; }

        /// <summary>
        ///  The cloud path.
        /// </summary>
        public string CloudPath { get; set; }

        /// <summary>
        /// Nothing here limits the value to 0–100.
        /// </summary>
        public long PercentComplete { get; set; }
    }
}
