namespace MelraTo.Synchronizer
{
	/// <summary>
	/// Specifies the kind of file operation which occurred.
	/// </summary>
	public enum FileSyncOperationKind
	{
		/// <summary>
		/// The "download" edit kind.
		/// </summary>
		Download,

		/// <summary>
		/// The "upload" edit kind.
		/// </summary>
		Upload,
	}
}
