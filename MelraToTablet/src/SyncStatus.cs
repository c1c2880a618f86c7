namespace MelraToTablet
{
	/// <summary>
	/// The status reported to the companion app by the "status" command, as its number.
	/// </summary>
	public enum SyncStatus
	{
		eSyncStatusRunning,
		eSyncStatusAuthenticating,
		eSyncStatusLoggedIn,
		eSyncStatusInvalidCredentials,
		eSyncStatusLoginFailure,
		eSyncStatusNoConnection,
		eSyncStatusWarrantyExpired,
		eSyncStatusWarrantyError,
		eSyncStatusUpToDate,
		eSyncStatusSync,
		eSyncStatusDownloading,
		eSyncStatusUploading
	}
}
