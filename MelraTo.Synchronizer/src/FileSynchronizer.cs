using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Endjin.Core.Retry;
using Endjin.Core.Retry.Policies;
using Endjin.Core.Retry.Strategies;
using ZeusApi;
using log4net;

namespace MelraTo.Synchronizer
{
	public class FileSynchronizer
	{

		/////////////////////////
		// Public


		#region Public

		public IEnumerable<FileSyncOperation> SyncOperations
		{
			get
			{
				return _syncOperations.Values;
			}
		}

		public FileSyncStatus SyncStatus
		{
			get
			{
				return _syncStatus;
			}
			private set
			{
				_syncStatus = value;
				// LastSyncTime moves only when the status becomes Complete, so runs with errors or
				// cancelled runs leave it unchanged.
				if (_syncStatus == FileSyncStatus.Complete)
				{
					LastSyncTime = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// This is MinValue until the first full sync that finishes as Complete.
		/// </summary>
		public DateTime LastSyncTime { get; private set; }

		public ZeusClient ApiClient { get; private set; }

		/// <summary>
		/// This can be set to false to temporarily disable auto sync.
		/// It should be set to true to enable auto sync again.
		/// </summary>
		public bool AutoSynchronizeEnabled { get; set; }

		/// <summary>
		/// Should this synchronizer try to sync?
		/// </summary>
		private bool ShouldSynchronize()
		{
			// If there's no network connection, don't try to sync
			if (!NetworkInterface.GetIsNetworkAvailable())
			{
				return false;
			}

			// If AutoSync is disabled, don't sync automatically
			if (!AutoSynchronizeEnabled)
			{
				return false;
			}

			return true;
		}

		public FileSynchronizer(ZeusClient client, string cachePath)
		{
			ApiClient = client;
			SyncStatus = FileSyncStatus.Unknown;
			LastSyncTime = DateTime.MinValue;
			CachePath = cachePath;
			AutoSynchronizeEnabled = true;
		}

		public async Task ResetAsync()
		{
			await StopSynchronizingAsync();
			_cache.ClearCache();
			SyncStatus = FileSyncStatus.ChangeDirectory;
		}

		public async Task<bool> StartSynchronizingAsync(string localPath, string cloudPath, string username)
		{
			await StopSynchronizingAsync();

			if (string.IsNullOrWhiteSpace(localPath))
			{
				return false;
			}

			OlympusUsername = username;

			if (!_cache.Initialize(CachePath))
			{
				return false;
			}

			// The full path is normalized and trailing separators are trimmed, because
			// IsWithinSyncFolder appends exactly one separator to the root.
			localPath = Path.GetFullPath(localPath).TrimEnd(Path.DirectorySeparatorChar);
			try
			{
				// Check if the local directory exists, or if it needs to be created
				if (!Directory.Exists(localPath))
				{
					try
					{
						// Before we create the local sync directory, delete the cached data
						_cache.ClearCache();
						Directory.CreateDirectory(localPath);
					}
					catch (Exception ex)
					{
						_log.Error("Exception creating the local sync directory", ex);
						throw;
					}
				}

				// Create a lock on the synchronized folder so only this application can use it
				try
				{
					var lockFilePath = Path.Combine(localPath, ".spsync.lock");
					// If a previous lock file is hidden, it can't be accessed later
					if (File.Exists(lockFilePath))
					{
						File.SetAttributes(lockFilePath, FileAttributes.Normal);
					}

					// FileShare.None keeps this handle exclusive until StopSynchronizingAsync
					// closes it. A second instance on the same folder fails here.
					SyncFolderLockFile =
						File.Open(lockFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
					// The lock file is hidden and its name starts with a dot, so both the upload
					// filter and the change-time scan skip it.
					File.SetAttributes(lockFilePath, FileAttributes.Hidden);
				}
				catch (Exception ex)
				{
					_log.Error("Exception creating the folder lock file", ex);
					throw;
				}

				_cache.LocalSyncRootPath = localPath;
				_cache.CloudSyncRootPath = cloudPath;
				_cache.FilespaceId = ApiClient.FilespaceId;

				try
				{
					_watcher = new FileSystemWatcher(localPath);
				}
				catch (Exception ex)
				{
					_log.Error("Exception creating the file system watcher", ex);
					// The lock is released here because the outer handler returns false without
					// closing it.
					SyncFolderLockFile.Close();
					throw;
				}
			}
			catch (Exception)
			{
				_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToSyncLocalDirectory, localPath);
				_log.Error($"Unable to sync to the local directory at {localPath}. Please choose another.");
				return false;
			}

			_watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
			_watcher.IncludeSubdirectories = true;
			_watcher.Changed += watcher_Changed;
			_watcher.Created += watcher_Created;
			_watcher.Deleted += watcher_Deleted;
			_watcher.Renamed += watcher_Renamed;
			_watcher.Error += watcher_Error;

			// This call is not awaited. It runs on its own after Task.Yield and turns the
			// watcher's events on once it reaches a result.
			PerformFullSync();

			return true;
		}

		public void ForceFullSync()
		{
			// MinValue makes any local change time compare as later, so the next full sync walks
			// the tree even if the cloud has not changed.
			_cache.LastLocalChangeTime = DateTime.MinValue;
		}

		public async Task SynchronizeAsync()
		{
			ForceFullSync();
			await PerformFullSync();
		}

		public async Task StopSynchronizingAsync()
		{
			// The full sync is cancelled before the watcher is disposed, because PerformFullSync
			// uses _watcher.Path and EnableRaisingEvents.
			await CancelFullSync();
			if (_watcher != null)
			{
				_log.Debug($"{nameof(FileSynchronizer)} is no longer watching " + _watcher.Path);
				_watcher.EnableRaisingEvents = false;
				_watcher.Dispose();
				_watcher = null;
			}

			CancelAllDownloads();
			CancelAllUploads();
			CancelAllDeletes();
			if (SyncFolderLockFile != null)
			{
				SyncFolderLockFile.Close();
				SyncFolderLockFile = null;
			}
		}

		public void GetUploadDownloadFiles(out string[] uploadingFiles, out string[] downloadingFiles)
		{
			// The keys are copied at the moment of the call, so the arrays can be out of date by
			// the time they are read.
			uploadingFiles = UploadTokens.Select(u => u.Key).ToArray();
			downloadingFiles = DownloadTokens.Select(u => u.Key).ToArray();
		}

		#endregion


		/////////////////////////
		// File System Event Handlers

		#region File System Event Handlers

		private void watcher_Error(object sender, ErrorEventArgs e)
		{
			// Bail out if we don't have a valid warranty
			if (!HaveValidWarranty)
			{
				return;
			}

			// Bail out if we don't currently want to sync
			if (!ShouldSynchronize())
			{
				return;
			}

			// If the buffer overflow exception is thrown, go ahead and do a full sync
			_log.Error($"FileSystemWatcher error", e.GetException());
			// Only a buffer overflow triggers a full sync, since lost events can then only be
			// recovered by a full walk. Other watcher errors are just logged.
			if (e.GetException().GetType() == typeof(InternalBufferOverflowException))
			{
				PerformFullSync();
			}
		}

		private async void watcher_Renamed(object sender, RenamedEventArgs e)
		{
			// Bail out if we don't have a valid warranty
			if (!HaveValidWarranty)
			{
				return;
			}

			// Bail out if we don't currently want to sync
			if (!ShouldSynchronize())
			{
				return;
			}

			_log.Debug($"FileSystemWatcher renamed file {e.OldFullPath} to {e.FullPath}");
			try
			{
				// Bail out if the folder or file isn't usable for synchronization
				if (File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
				{
					if (!FolderValidForSync(e.FullPath))
					{
						return;
					}
				}
				else
				{
					if (!FileValidForUpload(e.FullPath))
					{
						return;
					}
				}

				// See if we have it in the cache
				CachedCloudFile cachedFile;
				if (!_cache.Get(e.OldFullPath, out cachedFile))
				{
					_log.Debug($"The file isn't in the cache, so it's probably not online yet");
					// A file that isn't online yet is uploaded under its new name
					if (!File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
					{
						CancelUpload(e.OldFullPath);
						await QueueUpload(e.FullPath, false);
						return;
					}
				}

				// Cancel any uploads or downloads in both the original and new paths
				CancelUpload(e.OldFullPath);
				CancelDownload(e.OldFullPath);
				CancelUpload(e.FullPath);
				CancelDownload(e.FullPath);

				// Old Central file info
				string cloudPath = _cache.CloudPathFromLocalPath(e.OldFullPath);
				string name = Path.GetFileName(e.FullPath);

				// Rename on the server
				CloudFile newCloudFile = await ApiClient.RenameFileAsync(cloudPath, name);

				// Cache the new information
				_cache.Add(e.FullPath, newCloudFile);
				_cache.Remove(e.OldFullPath);
			}
			catch (Exception ex)
			{
				_log.Error("Exception handling renamed event", ex);
			}
		}

		private async void watcher_Deleted(object sender, FileSystemEventArgs e)
		{
			// Bail out if we don't have a valid warranty
			if (!HaveValidWarranty)
			{
				return;
			}

			// Bail out if we don't currently want to sync
			if (!ShouldSynchronize())
			{
				return;
			}

			_log.Debug($"FileSystemWatcher deleted file {e.FullPath}");
			try
			{
				// NOTE - By the time we get here, the file doesn't exist anymore!
				// Also determining file vs folder is too late, so the delete is queued by path

				// See if we have it in the cache
				CachedCloudFile cachedFile;
				if (!_cache.Get(e.FullPath, out cachedFile))
				{
					// Just log it for now
					_log.Debug($"The file isn't in the cache, so it's probably not online yet");
				}

				// Cancel any uploads in processes
				CancelUpload(e.FullPath);
				CancelDownload(e.FullPath);

				// Queue a delete with no delay
				await QueueDelete(e.FullPath, false);
			}
			catch (Exception ex)
			{
				_log.Error("Exception handling deleted event", ex);
			}
		}

		private async void watcher_Created(object sender, FileSystemEventArgs e)
		{
			// Bail out if we don't have a valid warranty
			if (!HaveValidWarranty)
			{
				return;
			}

			// Bail out if we don't currently want to sync
			if (!ShouldSynchronize())
			{
				return;
			}

			_log.Debug($"FileSystemWatcher created file or folder {e.FullPath}");
			try
			{
				// Add the folder immediately
				if (File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
				{
					// Bail out if the folder isn't usable
					if (!FolderValidForSync(e.FullPath))
					{
						return;
					}

					string cloudPath = _cache.CloudPathFromLocalPath(e.FullPath);
					_log.Debug($"Creating cloud directory {cloudPath}");
					var cloudFolder = await ApiClient.MakeDirectoryAsync(cloudPath);
					_cache.Add(e.FullPath, cloudFolder);
				}
				else
				{
					// Queue this with no delay
					await QueueUpload(e.FullPath, false);
				}
			}
			catch (Exception ex)
			{
				_log.Error("Exception handling created event", ex);
			}
		}

		private async void watcher_Changed(object sender, FileSystemEventArgs e)
		{
			// Bail out if we don't have a valid warranty
			if (!HaveValidWarranty)
			{
				return;
			}

			// Bail out if we don't currently want to sync
			if (!ShouldSynchronize())
			{
				return;
			}

			try
			{
				// Deal with modified folders separately
				if (File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
				{
					// Folder change events are ignored. Folder contents are handled by their own
					// file events or by the full sync.
					return;
				}

				_log.Debug($"FileSystemWatcher changed file {e.FullPath}");

				// Don't sync the file if it was updated recently
				FileInfo info = new FileInfo(e.FullPath);
				CachedCloudFile cachedFile;
				// Changes whose local write time is less than 5 minutes past the cached cloud
				// Modified time are dropped. For example, cached 10:00 and written 10:03 is
				// ignored, but written 10:06 is queued. This also covers writes made by this class
				// itself, such as downloads that set the write time.
				if (_cache.Get(e.FullPath, out cachedFile) && info.LastWriteTimeUtc - cachedFile.Modified < TimeSpan.FromMinutes(5))
				{
					_log.Debug("File changed too recently, ignoring");
					return;
				}

				// Queue the upload with no delay
				await QueueUpload(e.FullPath, false);
			}
			catch (Exception ex)
			{
				_log.Error("Exception handling created event", ex);
			}
		}

		#endregion


		/////////////////////////
		// Operation Synchronization

		// Uploading
		private ConcurrentDictionary<string, CancellationTokenSource> UploadTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
		private SemaphoreSlim UploadThrottle = new SemaphoreSlim(10);

		// Downloading
		private ConcurrentDictionary<string, CancellationTokenSource> DownloadTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
		private SemaphoreSlim DownloadThrottle = new SemaphoreSlim(10);

		// Deleting
		private ConcurrentDictionary<string, CancellationTokenSource> DeleteTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
		private SemaphoreSlim DeleteThrottle = new SemaphoreSlim(10);

		// Directories
		private ConcurrentDictionary<string, CancellationTokenSource> DirTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
		private SemaphoreSlim DirThrottle = new SemaphoreSlim(10);

		// All
		private ConcurrentDictionary<string, FileSyncOperation> _syncOperations = new ConcurrentDictionary<string, FileSyncOperation>();


		/////////////////////////
		// Queued Operations

		#region Queued Operations

		/// <summary>
		/// Queues any idempotent operation, like an upload or download, using the specified token / throttle / semaphores.
		/// Waits for the given delay, and after that it's bottlenecked to no more than N simultaneous operations.
		/// </summary>
		/// <returns>The task being queued.</returns>
		private Task QueueOperation(ConcurrentDictionary<string, CancellationTokenSource> tokens, SemaphoreSlim throttle, string localPath, TimeSpan delay, bool queuedFromSync, Func<CancellationToken, Task> action)
		{
			// Set up two tokens, one for canceling this individual action before starting, and another 
			// for cancelling everything (as when the folder synchronizer is cancelled).
			CancellationTokenSource cts;
			CancellationTokenSource fileActionCancellation = new CancellationTokenSource();
			// TryAdd does nothing if the path already has a token, so callers cancel any earlier
			// operation for the same path first. Otherwise the new operation would have no entry
			// and could not be cancelled by path.
			tokens.TryAdd(localPath, fileActionCancellation);
			try
			{
				if (queuedFromSync)
				{
					// The file is from a full sync, so cancel it with _fullSyncCancellation
					cts = CancellationTokenSource.CreateLinkedTokenSource(fileActionCancellation.Token, _fullSyncCancellation.Token);
				}
				else
				{
					// The file is NOT queued from a full sync, so don't bother with _fullSyncCancellation.
					// When that is cancelled, we'd expect the caller to call CancelAllOperations, which would
					// trigger the fileActionCancellation, which is linked into the delay below. 
					cts = CancellationTokenSource.CreateLinkedTokenSource(fileActionCancellation.Token);
				}
			}
			catch (Exception ex)
			{
				_log.Error("Exception creating cancellation tokens for queued operation: ", ex);
				tokens.TryRemove(localPath, out cts);
				// Return an empty task so we don't crash
				return Task.Delay(0);
			}

			// Start a task for this operation, which will run after the specified time delay
			return Task.Run(async () =>
			{
				try
				{
					// Sleep for a while
					await Task.Delay(delay, cts.Token).ConfigureAwait(false);

					// Wait our turn to use a thread
					if (await throttle.WaitAsync(Timeout.Infinite, cts.Token).ConfigureAwait(false))
					{
						try
						{
							// Actually do the work
							await action(cts.Token).ConfigureAwait(false);
						}
						finally
						{
							// Release the thread when finished
							throttle.Release();
						}
					}
				}
				catch (OperationCanceledException)
				{
					// Ignore it, this task was cancelled while waiting
					_log.Debug("Queued operation was cancelled for: " + localPath);
				}
				catch (Exception ex)
				{
					_log.Error("Unexpected exception calling queued action", ex);
				}
				finally
				{
					// Remove this task's own token from the dictionary, not one that a newer
					// operation for the same path has added since
					((ICollection<KeyValuePair<string, CancellationTokenSource>>)tokens).Remove(new KeyValuePair<string, CancellationTokenSource>(localPath, fileActionCancellation));
				}
			});
		}

		private void CancelOperation(ConcurrentDictionary<string, CancellationTokenSource> tokens, string localPath)
		{
			// Remove and cancel a single operation, if it exists
			CancellationTokenSource cts;
			if (tokens.TryRemove(localPath, out cts))
			{
				_log.Debug("Cancelling queued operation for " + localPath);
				// Cancel runs after the entry is removed, so a later QueueOperation for the same
				// path can add its own token right away.
				cts.Cancel();
			}
		}

		private void CancelAllOperations(ConcurrentDictionary<string, CancellationTokenSource> tokens)
		{
			// Cancel all operations for this operation type (upload, download, delete, etc.)
			foreach (var cts in tokens.Values)
			{
				cts.Cancel();
			}
			// The dictionary is cleared after every token has been cancelled. The pending tasks
			// still run their finally, which finds nothing left to remove.
			tokens.Clear();
		}

		#endregion


		/////////////////////////
		// Upload

		#region Upload

		private bool FileValidForUpload(string fullPath)
		{
			var fileInfo = new FileInfo(fullPath);
			// Zero-length files are never uploaded, both from events and during a full sync.
			if (fileInfo.Length <= 0)
			{
				_log.Debug("The file has 0 bytes, ignoring: " + fullPath);
				return false;
			}

			if (File.GetAttributes(fullPath).HasFlag(FileAttributes.Hidden))
			{
				_log.Debug("The file is hidden, ignoring: " + fullPath);
				return false;
			}

			// Names starting with a dot are excluded, which also covers the lock file.
			if (Path.GetFileName(fullPath).StartsWith("."))
			{
				_log.Debug("The file has an unsupported name, ignoring: " + fullPath);
				return false;
			}

			return true;
		}

		private bool FolderValidForSync(string fullPath)
		{
			var folderInfo = new DirectoryInfo(fullPath);
			if (folderInfo.Name.StartsWith("."))
			{
				_log.Debug("The folder has an unsupported name, ignoring: " + fullPath);
				return false;
			}
			return true;
		}

		private Task QueueUpload(string localPath, bool queuedFromSync)
		{
			// Cancel any currently pending upload
			CancelUpload(localPath);

			// Bail out if we don't have a valid warranty
			if (!HaveValidWarranty)
			{
				return Task.Delay(0);
			}

			// Make sure the file is usable
			try
			{
				if (!FileValidForUpload(localPath))
				{
					return Task.Delay(0);
				}
			}
			catch (Exception ex)
			{
				_log.Error("Exception getting the file size in QueueUpload", ex);
				_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.ErrorAccessingFileForUpload, localPath);
				_log.Error($"Error accessing file for upload: {localPath}");
				return Task.Delay(0);
			}

			// Set up an upload delay for individual updates
			_log.Debug($"Queuing upload" + (queuedFromSync ? " during sync" : "") + ": " + localPath);
			// There is a 5-second delay before the upload, and a new event on the same path
			// cancels the pending one. A burst of writes therefore ends in a single upload.
			return QueueOperation(UploadTokens, UploadThrottle, localPath, TimeSpan.FromSeconds(5), queuedFromSync, async token =>
			{
				// Get the cloud file path
				string cloudPath = _cache.CloudPathFromLocalPath(localPath);

				// Actually upload the file
				CloudFile cloudFile = await UploadFileAsync(localPath, cloudPath, token);

				// Update the cache
				if (cloudFile != null)
				{
					_cache.Add(localPath, cloudFile);
				}
				else
				{
					// A null result with cancellation requested is a normal cancel, not a sync
					// error.
					if (token.IsCancellationRequested)
					{
						_log.Debug("Upload cancelled: " + localPath);
						return;
					}

					// Indicate an error occurred during a full sync, without treating every individual upload as a sync error
					if (SyncStatus == FileSyncStatus.InProgress)
					{
						FullSyncError = true;
					}
				}
			});
		}

		private void CancelUpload(string localPath)
		{
			CancelOperation(UploadTokens, localPath);
		}

		private void CancelAllUploads()
		{
			_log.Debug("Cancelling all uploads");
			CancelAllOperations(UploadTokens);
		}

		#endregion


		/////////////////////////
		// Download

		#region Download

		private Task QueueDownload(CloudFile cloudFile, bool queuedFromSync)
		{
			// Get local path from the cloud file
			string localPath = Path.Combine(_watcher.Path, _cache.LocalPathFromCloudPath(cloudFile.Path), cloudFile.Name.Replace('/', Path.DirectorySeparatorChar));

			// The download target has to stay inside the synchronized folder
			if (!IsWithinSyncFolder(localPath))
			{
				_log.Error($"Cloud file maps outside the local sync folder, ignoring: {localPath}");
				return Task.Delay(0);
			}

			// Cancel any currently pending download
			CancelDownload(localPath);

			// Set up the queued operation
			_log.Debug($"Queuing download" + (queuedFromSync ? " during sync" : "") + ": " + localPath);
			return QueueOperation(DownloadTokens, DownloadThrottle, localPath, TimeSpan.FromSeconds(5), queuedFromSync, async token =>
			{
				// Get the cloud file path
				string cloudPath = _cache.CloudPathFromLocalPath(localPath);

				// Actually download the file
                bool success = await DownloadFileAsync(cloudPath, localPath, token, cloudFile.Size);

                // Update the cache if successful
                if (success)
				{
					// Set the write time to match the cloud file we were given
					File.SetCreationTimeUtc(localPath, cloudFile.Created);
					// The local times are set to the cloud times so the next comparison treats the
					// file as unchanged and does not upload it back.
					File.SetLastWriteTimeUtc(localPath, cloudFile.Modified);

					// Cache the cloud file
					_cache.Add(localPath, cloudFile);
				}
				else
				{
					if (token.IsCancellationRequested)
					{
						_log.Debug("Download cancelled: " + localPath);
						return;
					}

					// Indicate an error occurred during a full sync, without treating every individual download as a sync error
					if (SyncStatus == FileSyncStatus.InProgress)
					{
						FullSyncError = true;
					}
				}
			});
		}

		private void CancelDownload(string localPath)
		{
			CancelOperation(DownloadTokens, localPath);
		}

		private void CancelAllDownloads()
		{
			_log.Debug("Cancelling all downloads");
			CancelAllOperations(DownloadTokens);
		}

		#endregion


		/////////////////////////
		// Delete

		#region Delete

		private Task QueueDelete(string localPath, bool queuedFromSync)
		{
			// Cancel any currently pending upload/download/delete
			CancelUpload(localPath);
			CancelDownload(localPath);
			// A delete replaces any pending upload, download or earlier delete for the same path.
			CancelDelete(localPath);

			// Bail out if we don't have a valid warranty
			if (!HaveValidWarranty)
			{
				return Task.Delay(0);
			}

			// Set up the queued operation
			_log.Debug($"Queuing delete for {localPath}");
			return QueueOperation(DeleteTokens, DeleteThrottle, localPath, TimeSpan.Zero, queuedFromSync, async token =>
			{
				// Get the cloud file path
				string cloudPath = _cache.CloudPathFromLocalPath(localPath);

				// Make sure we weren't canceled while waiting for the delay
				if (token.IsCancellationRequested)
				{
					_log.Debug($"Delete cancelled for {localPath}");
					_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.DeleteCancelledFor, localPath);
					return;
				}

				// Actually delete the file, swallow the exception if it's deleted already
				try
				{
					await ApiClient.DeleteFileAsync(cloudPath);
				}
				catch (ZeusApiNotFoundException)
				{
					// Ignore it, the file/folder has been deleted already
				}

				// Delete it from the cache once it is gone online, so a failed delete is tried again
				_cache.Remove(localPath);
			});
		}

		private void CancelDelete(string localPath)
		{
			CancelOperation(DeleteTokens, localPath);
		}

		private void CancelAllDeletes()
		{
			_log.Debug("Cancelling all deletes");
			CancelAllOperations(DeleteTokens);
		}

		#endregion


		/////////////////////////
		// Directories

		#region Directories

		private Task QueueDirectory(string localPath)
		{
			_log.Debug($"Queuing directory: {localPath}");
			return QueueOperation(DirTokens, DirThrottle, localPath, TimeSpan.Zero, true, async token =>
			{
				_log.Debug($"Directory started: {localPath}");
				string cloudPath = _cache.CloudPathFromLocalPath(localPath);
				// This recursion uses the full sync token, not the per-directory token, so
				// cancelling a single directory does not stop its subtree.
				await SyncDirectoryAsync(localPath, _fullSyncCancellation.Token);
				if (token.IsCancellationRequested)
				{
					_log.Debug($"Directory sync cancelled: {localPath}");
				}
				else
				{
					_log.Debug($"Directory finished: {localPath}");
				}
			});
		}

		#endregion


		/////////////////////////
		// Full Sync

		private FileSynchronizerCache _cache = new FileSynchronizerCache();
		private ConcurrentBag<Task> _syncDirTasks = new ConcurrentBag<Task>();

		private async Task PerformFullSync()
		{
			// NOTE - Capture change times BEFORE syncing, otherwise the cached dates could be unsynchronized and messed up

			// Get out of the synchronization context
			await Task.Yield();

			// Make sure the previous sync is cancelled before starting a new one, even if we have to wait
			await CancelFullSync();

			// Create a new cancellation token
			_fullSyncCancellation = new CancellationTokenSource();

			// Don't start this whole thing over if a delete, upload or download hasn't finished
			if (DeleteTokens.Count > 0 || UploadTokens.Count > 0 || DownloadTokens.Count > 0)
			{
				// Just run another sync after a delay
				PerformFullSyncAfter(TimeSpan.FromSeconds(5));
				return;
			}

			// Get reference to root folder
			string localPath = _watcher.Path;
			SyncStatus = FileSyncStatus.InProgress;

			string cloudPath = _cache.CloudPathFromLocalPath(localPath);
			_log.Debug("");
			_log.Debug($"Syncing in root cloud folder: {cloudPath}");
			_log.Debug($"           with local folder: {localPath}");
			_log.Debug($"Start time: {DateTime.Now}");
			_log.Debug("");
			Stopwatch syncStopwatch = Stopwatch.StartNew();

			// Run the next full sync after 5 minutes
			TimeSpan nextSyncDelay = TimeSpan.FromMinutes(5);
			DateTime cloudFolderChangeTime = DateTime.MaxValue;
			try
			{
				// Check for valid warranty
				HaveValidWarranty = await ApiClient.HasValidWarrantyAsync();
				if (!HaveValidWarranty)
				{
					_log.Warn(MelraTo.Synchronizer.Properties.Strings.ErrorNoValidWarranties);
					_log.Error($"There are no valid software warranties in your Example Cloud organization, file synchronization is not allowed.");
					// Throwing the unauthorized exception sends this case into the same handler as
					// a rejected login, which sets RequiresLogin.
					throw new ZeusApiUnauthorizedException("No devices with a current warranty.");
				}

				// Get the folder's LastModified value
				const int maxRetries = 2;
				var retries = 0;
				// There are at most two attempts. If the folder is missing it is created and the
				// time is read again. If both attempts find nothing, cloudFolderChangeTime stays
				// at MaxValue, which is later than any cached time, so a sync runs.
				while (retries++ < maxRetries)
				{
					try
					{
						cloudFolderChangeTime = await ApiClient.GetFolderChangeTime(cloudPath);
						break;
					}
					catch (ZeusApiNotFoundException)
					{
					}

					// The folder doesn't exist, create it
					await ApiClient.MakeDirectoryAsync(cloudPath);
				}
			}
			catch (ZeusApiUnauthorizedException ex)
			{
				_log.Error($"Unathorized to start a sync", ex);
				SyncStatus = FileSyncStatus.RequiresLogin;
				// Disable watching the folder, so we don't cause it to pop up again and again for each update event
				_watcher.EnableRaisingEvents = false;
				return;
			}
			catch (Exception ex)
			{
				SyncStatus = FileSyncStatus.CompleteWithErrors;
				_log.Error($"Exception getting folder change time", ex);
				_log.Warn(MelraTo.Synchronizer.Properties.Strings.ErrorFolderChangeTimeFromServer);
				_log.Error($"Error getting the folder change time from the Central server.");
				PerformFullSyncAfter(nextSyncDelay);

				// Start watching the local folder
				_watcher.EnableRaisingEvents = true;
				return;
			}

			// Check if the directory has changed online or locally

			// Get the local folder's last known modified value
			var localFolderChangeTime = DateTime.MinValue;
			try
			{
				localFolderChangeTime = GetDirectoryChangeTime(localPath);
			}
			catch (Exception ex)
			{
				_log.Error($"Exception getting local folder change time", ex);
				SyncStatus = FileSyncStatus.CompleteWithErrors;
				PerformFullSyncAfter(nextSyncDelay);

				// Start watching the local folder
				_watcher.EnableRaisingEvents = true;
				return;
			}
			// The sync is skipped only when neither the cloud time nor the local time is later
			// than the time cached after the last successful full sync. If either one moved
			// forward, the whole tree is walked.
			if (CompareFileTimes(cloudFolderChangeTime, _cache.LastCloudChangeTime) <= 0 && CompareFileTimes(localFolderChangeTime, _cache.LastLocalChangeTime) <= 0)
			{
				_log.DebugFormat("No changes since {0}, no sync necessary", cloudFolderChangeTime.ToLocalTime());
				_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.NoChangesNoSyncNeeded, cloudFolderChangeTime.ToLocalTime());
				SyncStatus = FileSyncStatus.Complete;

				// Run the next full sync after a delay
				PerformFullSyncAfter(nextSyncDelay);

				// Start watching the local folder
				_watcher.EnableRaisingEvents = true;
				return;
			}

			// Check cloud folder changed
			if (CompareFileTimes(cloudFolderChangeTime, _cache.LastCloudChangeTime) > 0)
			{
				_log.Debug($"Something changed online since we last checked (may have been us)");
			}

			// Check local folder changed
			if (CompareFileTimes(localFolderChangeTime, _cache.LastLocalChangeTime) > 0)
			{
				_log.Debug($"Something changed locally since we last checked (may have been us)");
			}

			// Stop watching the local folder for changes while we change or upload/download files
			_watcher.EnableRaisingEvents = false;

			// Perform the sync
			FullSyncError = false;
			_log.Debug($"Starting full sync");
			_log.Info(MelraTo.Synchronizer.Properties.Strings.StartingFullSync);
			_syncDirTasks = new ConcurrentBag<Task>();
			try
			{
				// Synchronize the root directory, recursively
				await SyncDirectoryAsync(localPath, _fullSyncCancellation.Token);

				// Sometimes directories get skipped because they are hung up waiting for a download or other task
				// So recheck DirTokens until they are all done
				while (DirTokens.Count > 0)
				{
					// QueueDirectory adds new tasks to _syncDirTasks while subfolders recurse. A
					// single WhenAll would miss tasks added later, so the loop repeats until no
					// directory token is left.
					await Task.WhenAll(_syncDirTasks);
				}
			}
			catch (Exception ex)
			{
				_log.Error($"Exception performing full sync", ex);
				FullSyncError = true;
			}

			// Start watching the local folder
			_watcher.EnableRaisingEvents = true;

			_log.Debug(FullSyncError ? $"Finished full sync with errors" : $"Finished full sync");
			_log.Info(FullSyncError ? MelraTo.Synchronizer.Properties.Strings.FinishedSyncErrors : MelraTo.Synchronizer.Properties.Strings.FinishedFullSync);
			_log.Debug($"End time: {DateTime.Now}");
			_log.Debug($"Elapsed:{syncStopwatch.Elapsed}");

			// If we were cancelled, wait before starting another one
			if (_fullSyncCancellation.Token.IsCancellationRequested)
			{
				SyncStatus = FileSyncStatus.CompleteWithErrors;
				// Run the next full sync after a delay
				PerformFullSyncAfter(nextSyncDelay);
			}
			else if (!FullSyncError)
			{
				SyncStatus = FileSyncStatus.Complete;
				// Remember the modified time so we don't sync every time
				_cache.LastCloudChangeTime = cloudFolderChangeTime;
				_cache.LastLocalChangeTime = localFolderChangeTime;

				// Directly run another sync if this one was successful
				PerformFullSync();
			}
			else
			{
				SyncStatus = FileSyncStatus.CompleteWithErrors;
				// Run the next full sync after a delay
				PerformFullSyncAfter(nextSyncDelay);
			}
			return;
		}

		/// <summary>
		/// This call is not awaited by its callers, so each reschedule runs on its own.
		/// </summary>
		private async Task PerformFullSyncAfter(TimeSpan delay)
		{
			try
			{
				// This delay shares the full sync token, so CancelFullSync also drops any sync
				// that is waiting to be scheduled.
				await Task.Delay(delay, _fullSyncCancellation.Token);

				if (ShouldSynchronize())
				{
					PerformFullSync();
				}
				else
				{
					// While the network is down or auto sync is off, the check is simply repeated
					// after the same delay. No full sync runs until both allow it.
					PerformFullSyncAfter(delay);
				}
			}
			catch (OperationCanceledException)
			{
				// Ignore it
			}
			catch (Exception ex)
			{
				_log.Error("Exception waiting for the next full sync", ex);
			}
		}

		private async Task CancelFullSync()
		{
			if (_fullSyncCancellation != null)
			{
				_fullSyncCancellation.Cancel();

				// Wait until the previous full sync is cancelled, like when the user is choosing cloud sync directories
				// and they change their minds by selecting the same cloud folder they were already using.
				_log.Debug("Waiting for previous full sync to cancel...");
				// This polls once per second until the running full sync leaves InProgress. A sync
				// that never leaves that state would hold this loop.
				while (SyncStatus == FileSyncStatus.InProgress)
				{
					await Task.Delay(TimeSpan.FromSeconds(1));
				}
				_log.Debug("Previous sync cancelled");
			}
		}

		/// <summary>
		/// Compares two file times to within 1 millisecond of precision.
		/// This is necessary because the ticks to milliseconds conversion
		/// may introduce some rounding errors.
		/// </summary>
		/// <param name="one">The first time to compare</param>
		/// <param name="two">The second time to compare</param>
		/// <returns>-1 if one is before two, 0 if they are equal, or 1 if two is before one</returns>
		private int CompareFileTimes(DateTime one, DateTime two)
		{
			// Both times are truncated to whole milliseconds and marked UTC before comparing. At
			// 10,000 ticks per millisecond, 12,345,678 ticks becomes 12,340,000, so
			// sub-millisecond differences from either side compare as equal.
			one = new DateTime(one.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
			two = new DateTime(two.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
			return one.CompareTo(two);
		}

		/// <summary>
		/// Returns the latest *file's* write time, or if there is none,
		/// the directory's write time or the latest subdirectory's write time if greater.
		/// For some reason subfolders don't indicate a new write time when we add files inside them.
		/// </summary>
		/// <param name="path">The directory folder path to check</param>
		/// <returns>The latest change time of the directory or its subfolders.</returns>
		private DateTime GetDirectoryChangeTime(string path)
		{
			// Attempt to take a pretty darn accurate shortcut for folders with a lot of sub-folders!
			var dt = GetLatestFileChangeTime(path);
			// MinValue means no non-hidden file was found anywhere below the folder, so the folder
			// write times are used instead.
			if (dt > DateTime.MinValue)
			{
				return dt;
			}

			// In case the above didn't work, default back to our slower "accurate" version...
			DirectoryInfo info = new DirectoryInfo(path);
			info.Refresh();
			dt = DateTime.MinValue;
			if (info.LastWriteTimeUtc > dt)
			{
				dt = info.LastWriteTimeUtc;
			}
			// This orders every subdirectory at any depth just to take the newest one, so its cost
			// grows with the size of the tree.
			var subDirs = info.EnumerateDirectories("*", SearchOption.AllDirectories).OrderByDescending(dir => dir.LastWriteTimeUtc);
			var latestSubDir = subDirs.FirstOrDefault();
			if (latestSubDir != null)
			{
				if (latestSubDir.LastWriteTimeUtc > dt)
				{
					dt = latestSubDir.LastWriteTimeUtc;
				}
			}
			return dt;
		}

		private DateTime GetLatestFileChangeTime(string path)
		{
			DirectoryInfo info = new DirectoryInfo(path);
			var files = info.EnumerateFileSystemInfos("*", SearchOption.AllDirectories);
			var dt = DateTime.MinValue;
			foreach (var file in files)
			{
				// Hidden entries are skipped, so the hidden lock file in the root never counts as
				// a local change.
				if (file.Attributes.HasFlag(FileAttributes.Hidden) || file.Attributes.HasFlag(FileAttributes.Directory))
				{
					continue;
				}
				if (file.LastWriteTimeUtc > dt)
				{
					dt = file.LastWriteTimeUtc;
				}
			}
			return dt;
		}

		private string FormatRenamedConflict(string fullPath, int count)
		{
			// Get the new file path with "conflicted copy" in the name
			string dirName = Path.GetDirectoryName(fullPath);
			var newPathname = Path.GetFileName(fullPath);

			// Insert " (username's conflicted copy)" between the name and the extension
			const string fileFormat = "{0} ({1}'s conflicted copy{2}){3}";
			var username = OlympusUsername;
			var baseName = Path.GetFileNameWithoutExtension(newPathname);
			var extension = Path.GetExtension(newPathname);
			// In case the base name already exists, append " 1", " 2", etc.
			var countStr = count > 0 ? $" {count}" : "";
			newPathname = string.Format(fileFormat, baseName, username, countStr, extension);

			// Replace the leading path
			newPathname = Path.Combine(dirName, newPathname);
			return newPathname;
		}

		private bool RenameLocalConflict(string fullPath)
		{
			// Don't let this loop forever, like only try the above format a few times before giving up (probably some weird error)
			int count = 0;
			const int maxCount = 10;
			// Only counts 0 to 9 are tried. The first name that does not exist is used, and a
			// failed move ends the attempt at once rather than trying the next number.
			while (count < maxCount)
			{
				// Create a unique conflicted copy name
				var newPathname = FormatRenamedConflict(fullPath, count);

				// If the conflicted copy doesn't already exist, use it, otherwise add a number starting with 1,
				// and repeat until a valid name is found
				if (!File.Exists(newPathname))
				{
					// Move to the new, unique filename
					try
					{
						File.Move(fullPath, newPathname);
						_log.Debug("Renamed conflicted local file to: " + Path.GetFileName(newPathname));
						_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.RenamedConflictedLocalFile, Path.GetFileName(newPathname));
						return true;
					}
					catch (Exception ex)
					{
						_log.Error("Error renaming local file!", ex);
						return false;
					}
				}
				count++;
			}

			// Error -- too many existing conflicts
			_log.Warn(MelraTo.Synchronizer.Properties.Strings.ErrorRenamingLocalFile);
			_log.Error($"Error renaming local file. Too many existing conflicts!");
			return false;
		}

		private async Task<bool> RenameCloudConflict(string fullPath)
		{
			// Don't let this loop forever, like only try the above format a few times before giving up (probably some weird error)
			int count = 0;
			const int maxCount = 10;
			while (count < maxCount)
			{
				// Create a unique conflicted copy name
				var newPathname = FormatRenamedConflict(fullPath, count);

				// Try to rename with that name
				string cloudPath = _cache.CloudPathFromLocalPath(fullPath);
				string name = Path.GetFileName(newPathname);
				try
				{
					// Rename the remote file, then drop the old cache entry
					var cloudFile = await ApiClient.RenameFileAsync(cloudPath, name);
					// The old cache entry is dropped so the local file no longer matches a cached
					// EntryId. This lets the local copy upload under the original name.
					_cache.Remove(fullPath);

					// Return true so the conflicted file is uploaded
					_log.Debug("Renamed conflicted cloud file to: " + Path.GetFileName(newPathname));
					_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.RenamedConflictedCloudFile, Path.GetFileName(newPathname));
					return true;
				}
				catch (Exception ex)
				{
					// Try again with a higher count number, on any exception type
					_log.Error("Error renaming cloud file!", ex);
				}
				count++;
			}

			// Error -- too many existing conflicts
			_log.Warn(MelraTo.Synchronizer.Properties.Strings.ErrorRenamingCloudFile);
			_log.Error($"Error renaming cloud file. Too many existing conflicts!");
			return false;
		}

		private async Task SyncDirectoryAsync(string localPath, CancellationToken token)
		{
			// Iterate through the local folder, and get info for the cloud folder
			DirectoryInfo info = new DirectoryInfo(localPath);
			string cloudFolderName = _cache.CloudPathFromLocalPath(localPath);
			_log.Debug($"Synchronizing local folder: {info.FullName}");
			_log.Debug($"         with cloud folder: {cloudFolderName}");

			IEnumerable<CloudFile> cloudFiles = new List<CloudFile>();

			// Compare the local and cloud modified times first
			DateTime localFolderChangeTime = GetDirectoryChangeTime(localPath);
			DateTime? cloudFolderChangeTime = null;
			try
			{
				cloudFolderChangeTime = await ApiClient.GetFolderChangeTime(cloudFolderName);
			}
			catch (ZeusApiNotFoundException)
			{
				// The folder isn't on the cloud, so it will be created below
			}
			catch (Exception ex)
			{
				// Something else broke
				FullSyncError = true;
				_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToGetFolderLastChangeTime, cloudFolderName);
				_log.Error($"Unable to get folder last change time: {cloudFolderName}", ex);
				return;
			}

			// If we need to create the cloud folder
			CloudFile cloudFolder;
			if (cloudFolderChangeTime == null)
			{
				try
				{
					cloudFolder = await ApiClient.MakeDirectoryAsync(cloudFolderName);
				}
				catch (Exception ex)
				{
					FullSyncError = true;
					_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToCreateDirectoryOnTheCloud, cloudFolderName);
					_log.Error($"Unable to create directory on the cloud: {cloudFolderName}", ex);
					return;
				}
				cloudFolderChangeTime = cloudFolder.Modified;
				// A newly created cloud folder is empty, so the stale cache entry is removed.
				// cloudFiles also stays empty, so every local file takes the upload or add path.
				_cache.Remove(localPath);
			}
			else if (CompareFileTimes(cloudFolderChangeTime.Value, _cache.LastCloudChangeTime) > 0 || CompareFileTimes(localFolderChangeTime, _cache.LastLocalChangeTime) > 0)
			{
				// One of the times changed, so go get the latest directory listing
				try
				{
					var folder = await ApiClient.GetFileListAsync(cloudFolderName);
					cloudFolder = folder.Folder;
					cloudFiles = folder.Files;
				}
				catch (Exception ex)
				{
					FullSyncError = true;
					_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToGetDirectoryListingFor, cloudFolderName);
					_log.Error($"Unable to get directory listing for: {cloudFolderName}", ex);
					return;
				}
			}
			else
			{
				// Everything equals, don't continue
				return;
			}

			// Last modified returns a different value than LastWriteTimeUtc on the directory info, but it works!
			cloudFolder.Modified = cloudFolderChangeTime.Value;
			_cache.Add(localPath, cloudFolder);

			// Also set up a bag of tasks to be run in parallel
			ConcurrentBag<Task> syncTasks = new ConcurrentBag<Task>();

			// Iterate through the local files
			var files = info.EnumerateFiles();
			foreach (var file in files)
			{
				if (token.IsCancellationRequested)
				{
					return;
				}

				// Make sure we should sync this file
				if (!FileValidForUpload(file.FullName))
				{
					continue;
				}

				// Get the relative cloud path and name
				var cloudPath = cloudFolderName + file.Name;

				// Try to get matching information from the cache
				CachedCloudFile cachedFile;
				bool cached = _cache.Get(file.FullName, out cachedFile);

				// Find a matching remote file by name
				var cloudFile = cloudFiles.FirstOrDefault(c => string.Compare(c.Name, file.Name, StringComparison.OrdinalIgnoreCase) == 0);
				// Either neither local nor remote file exist, or the remote file doesn't match (doesn't exist or is a folder)
				// We need to determine which was deleted / added / renamed to make sure we do the right thing
				if (cloudFile == null || cloudFile.IsFolder)
				{
					// If this file wasn't found, it has been deleted, renamed, or added
					if (cached)
					{
						// It has been renamed only if we find the cached file *and* a remote file with the cached
						// file entry id, that doesn't match our name.
						var renamed = cloudFiles.FirstOrDefault(c => c.EntryId == cachedFile.EntryId);
						if (renamed != null)
						{
							try
							{
								// Rename the local file then remove it from the cache
								var newPath = Path.Combine(info.FullName, renamed.Name);
								var oldPath = file.FullName;
								if (!IsWithinSyncFolder(newPath))
								{
									_log.Error($"Renamed cloud file maps outside the local sync folder, ignoring: {newPath}");
									continue;
								}
								_log.DebugFormat("Renaming the local file from {0} to {1}", oldPath, newPath);
								_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.RenamingLocalFile, oldPath, newPath);
								file.MoveTo(newPath);
								_cache.Remove(oldPath);
							}
							catch (Exception ex)
							{
								_log.Error($"Exception deleting the local file: {file.FullName}", ex);
							}
						}
						// The file isn't renamed, either it was deleted or added
						else
						{
							// Set when the local file must be kept instead of deleted
							bool keepLocalCopy = false;

							// Check if the local file has changed
							// If the local file has changed, sync it back online
							if (CompareFileTimes(file.LastWriteTimeUtc, cachedFile.Modified) > 0)
							{
								// A cloud folder found by the same name shouldn't be overwritten
								if (cloudFile == null || !cloudFile.IsFolder)
								{
									_log.Debug($"Local file changed while cloud file was deleted, uploading: {file.FullName}");
									syncTasks.Add(QueueUpload(file.FullName, true));
								}

								// Either way don't delete the local copy, as it is currently unsynced.
								keepLocalCopy = true;
							}
							if (!keepLocalCopy)
							{
								// Delete the local file as normal
								try
								{
									_log.Debug($"Deleting the local file: {file.FullName}");
									_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.DeletingLocalFile, file.FullName);
									file.Delete();
									_cache.Remove(file.FullName);
								}
								catch (Exception exd)
								{
									_log.Error($"Exception deleting the local file: {file.FullName}", exd);
								}
							}
						}
					}
					// The file isn't cached and doesn't exist online, so it was added
					else if (cloudFile == null)
					{
						// The file was added, so upload it
						_log.Debug("Uploading new file");
						syncTasks.Add(QueueUpload(file.FullName, true));
					}
				}
				// Found a matching remote file by name: Compare times, and upload or download if necessary
				else
				{
					// Both the local file and the remote file changed since they were cached
					if (cached && CompareFileTimes(file.LastWriteTimeUtc, cachedFile.Modified) > 0 && CompareFileTimes(cloudFile.Modified, cachedFile.Modified) > 0)
					{
						// Check MD5's to determine if files really are the same
						var localMD5 = "";
						try
						{
							// A read failure leaves localMD5 empty, and that empty value still
							// goes through the comparison below.
							using (var md5 = MD5.Create())
							{
								using (var filestream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
								{
									localMD5 = string.Concat(md5.ComputeHash(filestream).Select(b => b.ToString("X2")).ToArray());
								}
							}
						}
						catch (Exception ex)
						{
							_log.Error($"Error calculating MD5 for file: {file.FullName}", ex);
						}
						if (string.Compare(localMD5, cloudFile.MD5, StringComparison.OrdinalIgnoreCase) != 0)
						{
							// If our local file is newer, rename the cloud file
							if (CompareFileTimes(file.LastWriteTimeUtc, cloudFile.Modified) > 0)
							{
								// Local file is newer, put a "conflicted copy" of the remote one
								_log.Debug($"Conflict! Local file is newer, renaming remote file: {file.FullName}");
								if (!await RenameCloudConflict(file.FullName))
								{
									_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToRenameConflictCloudFile, file.FullName);
									_log.Error($"Unable to rename the conflicting file in the Central server: {file.FullName}");
								}
							}
							// Our local file is older, rename it
							else
							{
								// Remote file is newer, put a "conflicted copy" of the local one
								_log.Debug($"Conflict! Remote file is newer, renaming local file: {file.FullName}");
								if (!RenameLocalConflict(file.FullName))
								{
									_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToRenameConflictLocalFile, file.FullName);
									_log.Error($"Unable to rename the conflicting file in the local file system: {file.FullName}");
								}
							}
						}
						else
						{
							_log.Debug($"Files are actually the same: {file.FullName}");
							// Set date times and update cache
							try
							{
								// When the contents match, the local times are set to the cloud
								// times so both sides compare equal on the next pass.
								File.SetCreationTimeUtc(file.FullName, cloudFile.Created);
								File.SetLastWriteTimeUtc(file.FullName, cloudFile.Modified);
								_cache.Add(file.FullName, cloudFile);
							}
							catch (Exception ex)
							{
								_log.Error($"Problem setting the modified times on the local file: {file.FullName}", ex);
							}
						}
					}
					else
					{
						// Check modified dates and transfer in the right direction
						if (CompareFileTimes(file.LastWriteTimeUtc, cloudFile.Modified) > 0)
						{
							// The local file is newer, upload it
							_log.Debug($"Local file is newer, uploading: {file.FullName}");
							syncTasks.Add(QueueUpload(file.FullName, true));
						}
						else if (CompareFileTimes(file.LastWriteTimeUtc, cloudFile.Modified) < 0)
						{
							// The cloud file is newer, download it
							_log.Debug($"Cloud file is newer, downloading: {file.FullName}");
							syncTasks.Add(QueueDownload(cloudFile, true));
						}
						else
						{
							// No changes, but let's update the cache anyway
							_cache.Add(file.FullName, cloudFile);
						}
					}
				}
			}

			// Iterate through remote files
			foreach (var cloudFile in cloudFiles.Where(c => !c.IsFolder))
			{
				if (token.IsCancellationRequested)
				{
					return;
				}
				// Get the relative cloud path and name
				var localFilePath = Path.Combine(info.FullName, cloudFile.Name);
				var onlineFilePath = Path.Combine(cloudFile.Path, cloudFile.Name);
				if (!IsWithinSyncFolder(localFilePath))
				{
					_log.Error($"Cloud file maps outside the local sync folder, ignoring: {localFilePath}");
					continue;
				}
				// A cloud file with no local file or folder was either added on the cloud or
				// deleted locally. The cached Modified time tells the two cases apart.
				if (!File.Exists(localFilePath) && !Directory.Exists(localFilePath))
				{
					// Try to get matching information from the cache
					CachedCloudFile cachedFile;
					// If the file is not cached, or the cloud copy changed after it was cached, it
					// is downloaded. Otherwise it was deleted locally since the last sync, and the
					// delete is sent to the cloud.
					if (!_cache.Get(localFilePath, out cachedFile) || CompareFileTimes(cloudFile.Modified, cachedFile.Modified) > 0)
					{
						// This file is new on the cloud, download it
						_log.Debug($"Downloading new file: {localFilePath}");
						syncTasks.Add(QueueDownload(cloudFile, true));
					}
					else
					{
						try
						{
							_log.Debug($"Deleting the cloud file: {onlineFilePath}");
							syncTasks.Add(QueueDelete(localFilePath, true));
						}
						catch (Exception ex)
						{
							_log.Error($"Exception deleting the cloud file: {onlineFilePath}", ex);
						}
					}
				}
			}

			// Iterate through the local directories and make sure everything is online, then recurse
			List<string> foldersToSync = new List<string>();
			var subfolders = info.EnumerateDirectories();
			foreach (var folder in subfolders)
			{
				if (token.IsCancellationRequested)
				{
					return;
				}
				// Make sure we should sync this folder
				if (!FolderValidForSync(folder.FullName))
				{
					continue;
				}

				// Get the relative cloud path and name
				var cloudPath = cloudFolderName + folder.Name;

				// Try to get matching information from the cache
				CachedCloudFile cachedFile;
				bool cached = _cache.Get(folder.FullName, out cachedFile);

				// Find a matching remote file by name
				cloudFolder = cloudFiles.FirstOrDefault(c => string.Compare(c.Name, folder.Name, StringComparison.OrdinalIgnoreCase) == 0);
				// Either neither local nor remote folder exist, or the remote entry doesn't match
				// We need to determine which was deleted / added / renamed to make sure we do the right thing
				if (cloudFolder == null)
				{
					// Directory by the same name that wasn't found online: it has been deleted, renamed, or added
					if (cached)
					{
						// It has been renamed only if we find the cached folder *and* a remote folder with the cached
						// folder entry id, that doesn't match our name.
						var renamed = cloudFiles.FirstOrDefault(c => c.EntryId == cachedFile.EntryId);
						if (renamed != null)
						{
							try
							{
								// Rename the local folder and *also* sync it
								var newPath = Path.Combine(info.FullName, renamed.Name);
								var oldPath = folder.FullName;
								if (!IsWithinSyncFolder(newPath))
								{
									_log.Error($"Renamed cloud folder maps outside the local sync folder, ignoring: {newPath}");
									continue;
								}
								_log.DebugFormat("Renaming the local folder from {0} to {1}", oldPath, newPath);
								_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.RenamingLocalFolder, oldPath, newPath);
								folder.MoveTo(newPath);
								_cache.Remove(oldPath);
								foldersToSync.Add(newPath);
							}
							catch (Exception ex)
							{
								_log.Error($"Exception deleting the local folder: {folder.FullName}", ex);
							}
						}
						else
						{
							// Set when the local folder must be kept instead of deleted
							bool keepLocalCopy = false;

							// Local folder exists, cloud folder doesn't exist, and it 
							// wasn't renamed either. So it was either:
							// 1. Deleted online so it should be deleted locally
							// 2. Deleted locally so it should be deleted online
							// 3. Created locally so it should be created online
							// The folder's LastWriteTime does not change when files are added inside it,
							// so recursively check the folder for a file date that is newer than
							// our last cache date.
							var latestFileChangeTime = GetLatestFileChangeTime(folder.FullName);
							// Folder write times do not move when files are added inside, so the
							// newest file time below the folder decides whether the folder holds
							// unsynced work.
							if (CompareFileTimes(latestFileChangeTime, cachedFile.Modified) > 0)
							{
								// Local folder was changed, so sync it
								_log.Debug($"Local folder changed while cloud file was deleted, synchronizing: {folder.FullName}");
								foldersToSync.Add(folder.FullName);

								// Don't delete the local copy, as it is currently unsynced.
								keepLocalCopy = true;
							}
							if (!keepLocalCopy)
							{
								// Delete the local folder as normal
								try
								{
									_log.Debug($"Deleting the local folder: {folder.FullName}");
									_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.DeletingLocalFolder, folder.FullName);
									// This deletes the folder and everything below it.
									folder.Delete(true);
									_cache.Remove(folder.FullName);
								}
								catch (Exception exd)
								{
									_log.Error($"Exception deleting the local folder: {folder.FullName}", exd);
								}
							}
						}
					}
					// The folder isn't cached and doesn't exist online, so it was added
					else
					{
						// The folder was added, so sync it online
						_log.Debug($"Synchronizing new folder");
						foldersToSync.Add(folder.FullName);
					}
				}
				// Remote file with the same name exists, but it's not a folder!
				else if (!cloudFolder.IsFolder)
				{
					// Rename the cloud file, allow reprocessing the folder!
					_log.Debug($"Conflict! Local folder is a cloud file, renaming cloud file: {folder.FullName}");
					var renamed = await RenameCloudConflict(folder.FullName);
					if (renamed)
					{
						_log.Debug($"Synchronizing new folder");
						foldersToSync.Add(folder.FullName);
					}
				}
				// Everything matches, synchronize recursively
				else
				{
					foldersToSync.Add(folder.FullName);
				}
			}

			// Iterate through remote directories and make sure everything is local
			foreach (var cloudFile in cloudFiles.Where(c => c.IsFolder))
			{
				if (token.IsCancellationRequested)
				{
					return;
				}

				var cloudFileName = cloudFolderName + cloudFile.Name;
				var localFolder = new DirectoryInfo(Path.Combine(info.FullName, cloudFile.Name));
				if (!IsWithinSyncFolder(localFolder.FullName))
				{
					_log.Error($"Cloud folder maps outside the local sync folder, ignoring: {localFolder.FullName}");
					continue;
				}
				if (!localFolder.Exists)
				{
					// Make sure we're not trampling on a file
					if (File.Exists(localFolder.FullName))
					{
						_log.Debug($"Conflict! Local file is a remote folder, renaming local file: {localFolder.FullName}");
						if (!RenameLocalConflict(localFolder.FullName))
						{
							_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToRenameRemoteFileForFolder, localFolder.FullName);
							_log.Error($"Unable to rename the remote file so this folder cannot be synchronized: {localFolder.FullName}");
							continue;
						}
					}
					// Create the folder locally
					_log.Debug($"Creating local folder: {localFolder.FullName}");
					// Creating the folder happens while watching is off, so no created event
					// uploads it back.
					localFolder.Create();
					foldersToSync.Add(localFolder.FullName);
				}
			}

			// If we're cancelled, that's a wrap!
			if (token.IsCancellationRequested)
			{
				return;
			}

			// Synchronize subfolders
			if (subfolders.Count() > 0)
			{
				foreach (var folderToSync in foldersToSync)
				{
					_syncDirTasks.Add(QueueDirectory(folderToSync));
				}
			}

			// Wait until all uploads, downloads and deletes are done
			_log.Debug($"Waiting for {syncTasks.Count} queued tasks to complete...");
			// This waits only for the file operations in this folder. Subfolders are awaited by
			// the loop in PerformFullSync.
			await Task.WhenAll(syncTasks);
			_log.Debug($"Done synchronizing local folder: {info.FullName}");
		}

		/// <summary>
		/// This is the "inner loop" of a Full Sync operation
		/// Uploads a single file to the cloud, retrying on failure
		/// </summary>
		/// <returns>CloudFile on success or null on failure</returns>
		private async Task<CloudFile> UploadFileAsync(string localFilePathName, string cloudFilePathName, CancellationToken cancellationToken, Action<long> progress = null)
		{
			// Debug how long the upload took, along with speed
			_log.DebugFormat("Uploading {0}", Path.GetFileName(localFilePathName));
			_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.Uploading, Path.GetFileName(localFilePathName));
			CloudFile cloudFile = null;
			Stopwatch sw = Stopwatch.StartNew();

			FileSyncOperation syncOperation = null;
			try
			{
				// Keep timestamps synchronized with the file system if possible
				DateTime createTime = File.GetCreationTimeUtc(localFilePathName);
				DateTime modifyTime = File.GetLastWriteTimeUtc(localFilePathName);
				// Don't allow timestamps in the future
				var utcNow = DateTime.UtcNow;
				// Times in the future are clamped to now on both the upload and the local file. A
				// future write time would otherwise always look newer and cause repeated uploads.
				if (CompareFileTimes(createTime, utcNow) > 0)
				{
					createTime = utcNow;
					File.SetCreationTimeUtc(localFilePathName, createTime);
				}
				if (CompareFileTimes(modifyTime, utcNow) > 0)
				{
					modifyTime = utcNow;
					File.SetLastWriteTimeUtc(localFilePathName, modifyTime);
				}

				syncOperation = new FileSyncOperation
				{
					Kind = FileSyncOperationKind.Upload,
					CloudPath = cloudFilePathName,
					PercentComplete = 0
				};
				_syncOperations.TryAdd(localFilePathName, syncOperation);

				// FileShare.ReadWrite lets the upload read a file that another program still has
				// open for writing.
				using (var fileStream = new FileStream(localFilePathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					long percentUploaded = 0;
					long fileSize = fileStream.Length;

					// Automatically retry the upload a few times in case of an error
					cloudFile = await Endjin.Core.Retry.Retriable.RetryAsync<CloudFile>(async () =>
					{
						// Each try sends the whole file, however far a failed try had read it
						fileStream.Position = 0;
						return await ApiClient.UploadFileAsync(fileStream, cloudFilePathName,
							createTime, modifyTime, cancellationToken,
							progress: bytesUploaded =>
						{
							// An empty stream would divide by zero here, so the percentage stays
							// at 0 for it.
							if (fileSize > 0)
							{
								// The multiply comes before the divide so that integer math keeps
								// precision. For example, 512 bytes of 2,048 gives 51,200 / 2,048
								// = 25 percent, where 512 / 2,048 * 100 would give 0.
								percentUploaded = (bytesUploaded * 100) / fileSize;
								syncOperation.PercentComplete = percentUploaded;
							}
							if (progress != null)
							{
								progress(percentUploaded);
							}
						});
					}, cancellationToken, new Count(3), new AnyException());
				}

				if (cloudFile != null)
				{
					var message = string.Format("Done uploading \"{0}\" {1:N0} KB {2:N1} s {3:N1} KB/s", localFilePathName, cloudFile.Size / 1024, sw.Elapsed.TotalSeconds, ((cloudFile.Size / 1024.0) / sw.Elapsed.TotalSeconds));
					_log.Debug(message);
				}
			}
			catch (Exception ex)
			{
				_log.Error($"Exception uploading the file", ex);
				_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.ErrorUnableToUploadFile, localFilePathName);
				_log.Error($"Unable to upload the file: {localFilePathName}");
			}
			finally
			{
				if (syncOperation != null)
				{
					FileSyncOperation o;
					_syncOperations.TryRemove(localFilePathName, out o);
				}
			}

			// cloudFile will be null if there was an error
			return cloudFile;
		}

		public async Task<bool> DownloadFileAsync(string cloudFilePathName, string localFilePathName, CancellationToken cancellationToken, long cloudFileSize = 0, Action<long> progress = null)
		{
			_log.DebugFormat("Downloading {0} to {1}", cloudFilePathName, localFilePathName);
			_log.InfoFormat(MelraTo.Synchronizer.Properties.Strings.DownloadingFileTo, cloudFilePathName, localFilePathName);

			Stopwatch sw = Stopwatch.StartNew();

			FileSyncOperation syncOperation = null;
			bool success = false;
			string tempFilePathName = null;
			try
			{
				syncOperation = new FileSyncOperation
				{
					Kind = FileSyncOperationKind.Download,
					CloudPath = cloudFilePathName,
					PercentComplete = 0
				};
				_syncOperations.TryAdd(localFilePathName, syncOperation);

				// The download goes to a temporary file first, so a failed or cancelled transfer
				// never replaces the local file.
				tempFilePathName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
				using (FileStream fileStream = new FileStream(tempFilePathName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
				{
					long percentDownloaded = 0;
					await ApiClient.DownloadFileAsync(cloudFilePathName, cancellationToken, fileStream, progress: bytesDownloaded =>
					{
						if (cloudFileSize > 0)
						{
							// This is the same integer percentage as for uploads. It is only
							// computed when the caller passed a size above zero, so zero or
							// unknown sizes leave it at 0.
							percentDownloaded = (bytesDownloaded * 100) / cloudFileSize;
							syncOperation.PercentComplete = percentDownloaded;
						}
						if (progress != null)
						{
							progress(percentDownloaded);
						}
					});
					success = true;
				}
			}
			catch (Exception ex)
			{
				_log.Error($"Exception downloading the file", ex);
				_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToDownloadFile, cloudFilePathName);
				_log.Error($"Unable to download the file: {cloudFilePathName}", ex);
			}
			finally
			{
				if (syncOperation != null)
				{
					FileSyncOperation o;
					_syncOperations.TryRemove(localFilePathName, out o);
				}
			}

			if (success)
			{
				// Move the file to the correct file name, we know it downloaded okay
				// But it might be locked/inaccessible right now
				try
				{
					// Move the temporary file into place
					if (File.Exists(localFilePathName))
					{
						// Attributes are reset so that a read-only or hidden target can be deleted
						// before the move.
						File.SetAttributes(localFilePathName, FileAttributes.Normal);
						File.Delete(localFilePathName);
					}
					// File.Move does not overwrite, which is why the target was deleted first.
					File.Move(tempFilePathName, localFilePathName);
				}
				catch (Exception ex)
				{
					_log.Error($"Exception moving the downloaded file", ex);
					success = false;
					_log.WarnFormat(MelraTo.Synchronizer.Properties.Strings.UnableToDownloadFile, cloudFilePathName);
					_log.Error($"Unable to download the file: {cloudFilePathName}", ex);
				}
			}

			// Clean up the temporary file if it still exists
			try
			{
				// Delete temp file if not yet used
				if (File.Exists(tempFilePathName))
				{
					File.Delete(tempFilePathName);
				}
			}
			catch (Exception ex)
			{
				_log.Error($"Unable to delete the temporary download file: {tempFilePathName}", ex);
			}

			// Log the results
			if (success)
			{
				// Only the size of the final file is logged. An empty file's size is still logged,
				// not skipped.
				var fileSize = new FileInfo(localFilePathName).Length;
				_log.DebugFormat("Done downloading \"{0}\" {1:N0} KB {2:N1} s {3:N1} KB/s", localFilePathName, fileSize / 1024, sw.Elapsed.TotalSeconds, ((fileSize / 1024.0) / sw.Elapsed.TotalSeconds));
			}

			return success;
		}


		/////////////////////////
		// Private

		#region Private

		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private bool IsWithinSyncFolder(string path)
		{
			var watcher = _watcher;
			if (watcher == null)
			{
				// With no watcher there is no root to compare against, so every path is rejected.
				return false;
			}
			try
			{
				// A trailing separator is forced onto the root so that a sibling folder sharing a
				// prefix does not pass. With a root of C:\Sync, the path C:\Sync2\a.txt must not
				// match.
				string root = watcher.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				// GetFullPath resolves ".." segments before the prefix test, so a cloud name such
				// as "..\x" is judged by where it really lands.
				return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
		}

		// File system watcher handles notification of local changes
		private FileSystemWatcher _watcher = null;

		// Used to cancel previous sync before running a new one
		private CancellationTokenSource _fullSyncCancellation = null;

		private FileSyncStatus _syncStatus = FileSyncStatus.Unknown;
		private string OlympusUsername;

		/// <summary>
		/// If true, the current full sync operation has finished with unhandled errors.
		/// Used to allow showing sync errors in the gui.
		/// </summary>
		private bool FullSyncError = false;

		/// <summary>
		/// Set to true when the server reports a valid warranty
		/// </summary>
		private bool HaveValidWarranty = false;

		/// <summary>
		/// This file is kept open while a folder is synchronized,
		/// so that no other applications (just us) are exclusively
		/// able to access the folder. This stops the user
		/// from breaking the synchronization, for instance by
		/// deleting the local folder or renaming it.
		/// </summary>
		private FileStream SyncFolderLockFile = null;

		/// <summary>
		/// Contains the path to the local cached data (folder change times, last used folders, etc.)
		/// </summary>
		private string CachePath;

		#endregion
	}
}
