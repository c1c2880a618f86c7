namespace MelraTo.Synchronizer
{
	/// <summary>
	/// Enapsulates the current status of the synchronization process.
	/// </summary>
	public enum FileSyncStatus
	{
		/// <summary>
		/// The "unknown" status.
		/// </summary>
		Unknown,

		/// <summary>
		/// The "in progress" status.
		/// </summary>
		InProgress,

		/// <summary>
		/// The "complete" status, with no errors.
		/// </summary>
		Complete,

		/// <summary>
		/// The "complete" status, but with errors.
		/// </summary>
		CompleteWithErrors,

		/// <summary>
		/// The "requires login" status.
		/// </summary>
		RequiresLogin,

		/// <summary>
		/// The "change directory" status.
		/// </summary>
		ChangeDirectory,
	}
}
