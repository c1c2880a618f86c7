using log4net;
using Microsoft.Isam.Esent;
using Microsoft.Isam.Esent.Collections.Generic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZeusApi;

namespace MelraTo.Synchronizer
{
    /// <summary>
    /// Persistent cache of cloud file records, keyed by the upper-case cloud path
    /// that corresponds to a file under the local sync root.
    /// </summary>
    internal class FileSynchronizerCache
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private PersistentDictionary<string, CachedCloudFile> _cachedFiles;

        /// <summary>
        /// Gets or sets when the last cloud change occurred.
        /// </summary>
        public DateTime LastCloudChangeTime
        {
            get
            {
                return new DateTime(Properties.Settings.Default.SyncCloudChangeTimeTicks, DateTimeKind.Unspecified);
            }
            set
            {
                Properties.Settings.Default.SyncCloudChangeTimeTicks = value.Ticks;
            }
        }

        /// <summary>
        /// Gets or sets when the last local change occurred.
        /// </summary>
        public DateTime LastLocalChangeTime
        {
            get
            {
                return new DateTime(Properties.Settings.Default.SyncLocalChangeTimeTicks, DateTimeKind.Unspecified);
            }
            set
            {
                Properties.Settings.Default.SyncLocalChangeTimeTicks = value.Ticks;
            }
        }

        /// <summary>
        /// Gets or sets the root path of the local sync directory.
        /// </summary>
        public string LocalSyncRootPath
        {
            get
            {
                return Properties.Settings.Default.LocalSyncRootPath;
            }
            set
            {
                // Trailing separators are dropped before comparing, so "C:\Sync\" and "C:\Sync"
                // count as the same root and the cache is kept.
                string trimmedPath = value.TrimEnd(new char[] { '\\', '/' });
                // Only a real change clears the cache, because entries are keyed by paths built
                // from this root.
                if (!LocalSyncRootPath.Equals(trimmedPath, StringComparison.OrdinalIgnoreCase))
                {
                    Properties.Settings.Default.LocalSyncRootPath = Path.GetFullPath(trimmedPath);
                    ClearCache();
                }
            }
        }

        /// <summary>
        /// Gets or sets the root path of the cloud sync directory.
        /// This path should always end with "/".
        /// </summary>
        public string CloudSyncRootPath
        {
            get
            {
                return Properties.Settings.Default.CloudSyncRootPath;
            }
            set
            {
                // Always stored with exactly one trailing "/", so "/a//" and "/a" both become
                // "/a/".
                string rootPath = value.TrimEnd(new char[] { '\\', '/' }) + "/";
                if (!CloudSyncRootPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    Properties.Settings.Default.CloudSyncRootPath = rootPath;
                    ClearCache();
                }
            }
        }

        /// <summary>
        /// Gets or sets the cloud Filespace ID.
        /// </summary>
        public string FilespaceId
        {
            get
            {
                return Properties.Settings.Default.OlympusFilespaceId;
            }
            set
            {
                // Records from another filespace would not match, so a change empties the cache.
                if (!FilespaceId.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    Properties.Settings.Default.OlympusFilespaceId = value;
                    ClearCache();
                }
            }
        }

        /// <summary>
        /// Sets up the persistent cache.
        /// </summary>
        /// <param name="cachePath">The path to the cached data.</param>
        /// <returns>True if the data is cached.</returns>
        public bool Initialize(string cachePath)
        {
            // Up to three attempts; after a failed open the store files are deleted so the next
            // attempt starts with an empty database.
            for (int i = 1; i <= 3; i++)
            {
                try
                {
                    // The finally block clears the field even if Dispose throws, so a failed open
                    // is seen as null below.
                    _cachedFiles?.Dispose();
                }
                finally 
                {
                    _cachedFiles = null;
                }

                try
                {
                    _cachedFiles = new PersistentDictionary<string, CachedCloudFile>(cachePath);
                }
                catch (Exception ex)
                {
                    _log.Error("Exception configuring the database", ex);
                }

                if (_cachedFiles == null)
                {
                    // Recreate database
                    try
                    {
                        PersistentDictionaryFile.DeleteFiles(cachePath);
                        Directory.Delete(cachePath, true);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Exception deleting the database", ex);
                    }
                }

                if (_cachedFiles != null)
                {
                    break;
                }
            }

            if (_cachedFiles == null)
            {
                _log.Error(Properties.Strings.ErrorUnableToCreateDatabase);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forces the FileSynchronizerCache to obtain new data from the cloud the next time it's required
        /// </summary>
        public void ClearCache()
        {
            // Force a cloud data update the next time we're asked
            LastCloudChangeTime = DateTime.MinValue;
            // Both times are reset with the records so the next sync compares against nothing
            // stored and does a full pass.
            LastLocalChangeTime = DateTime.MinValue;

            // Clear out the local file list
            _cachedFiles?.Clear();
        }

        /// <summary>
        /// Returns the CloudPath based on the supplied localPath, which is assumed to be relative to LocalSyncRootPath.
        /// </summary>
        /// <param name="localPath">The path under LocalSyncRoot.</param>
        /// <returns>The path under the CloudSyncRoot that corresponds to localPath.</returns>
        public string CloudPathFromLocalPath(string localPath)
        {
            // Assumes localPath begins with LocalSyncRootPath; a shorter path throws, and the root
            // is stripped by length only, not compared.
            string cloudPath = localPath.Substring(LocalSyncRootPath.Length);

            // Cloud paths use '/'
            cloudPath = cloudPath.Replace('\\', '/').Trim('/');
            cloudPath = CloudSyncRootPath + cloudPath;
            return cloudPath;
        }

        /// <summary>
        /// Returns the local path based on the supplied cloudPath, which is assumed to be relative to CloudSyncRootPath.
        /// </summary>
        /// <param name="cloudPath">The path under CloudSyncRoot.</param>
        /// <returns>The path under the LocalSyncRoot that corresponds to cloudPath.</returns>
        public string LocalPathFromCloudPath(string cloudPath)
        {
            // The result is relative to the local root, with no root prepended, unlike
            // CloudPathFromLocalPath.
            var path = cloudPath.Substring(CloudSyncRootPath.Length).Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            return path;
        }

        /// <summary>
        /// Gets a CloudFile record from the cache, or null if it's not found.
        /// </summary>
        /// <param name="localPath">Path to look up.</param>
        /// <param name="cachedFile">The cached CloudFile value, if found.</param>
        /// <returns>True if the record is found.</returns>
        public bool Get(string localPath, out CachedCloudFile cachedFile)
        {
            cachedFile = default(CachedCloudFile);

            if (_cachedFiles == null)
                return false;

            string cloudPath = CloudPathFromLocalPath(localPath);
            // Keys are stored upper-case so lookups ignore case; Add and Remove fold the same way,
            // so "/Docs/a.txt" and "/DOCS/A.TXT" share one entry.
            cloudPath = cloudPath.ToUpperInvariant();

            try
            {
                var queryResult = _cachedFiles.Where(c => c.Key == cloudPath);
                // A key matches at most once, so any other count means the path is not cached and
                // the method returns false.
                if ( queryResult.Count() == 1 )
                {
                    // found it in cache DB!
                    cachedFile = queryResult.First().Value;
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception getting a CachedCloudFile from the database", ex);
            }

            return false;
        }

        /// <summary>
        /// Adds a ZeusApi CloudFile to the cache.
        /// </summary>
        /// <param name="localPath">The local path, can't be null.</param>
        /// <param name="file">The ZeusApi CloudFile.</param>
        public void Add(string localPath, CloudFile file)
        {
            if (_cachedFiles == null)
                return;

            string cloudPath = CloudPathFromLocalPath(localPath);
            cloudPath = cloudPath.ToUpperInvariant();

            try
            {
                CachedCloudFile newOrUpdatedCachedFile = new CachedCloudFile()
                {
                    EntryId = file.EntryId,
                    Modified = file.Modified
                };
                _cachedFiles[cloudPath] = newOrUpdatedCachedFile;
                // Flushed after each change so the record persists even if the process stops
                // before disposal.
                _cachedFiles.Flush();
            }
            catch (Exception ex)
            {
                _log.Error("Exception adding a CachedCloudFile to the database", ex);
            }
        }

        /// <summary>
        /// Removes a file or folder from the cache.
        /// </summary>
        /// <param name="localPath">The local path, can't be null.</param>
        public void Remove(string localPath)
        {
            if (_cachedFiles == null)
                return;

            string cloudPath = CloudPathFromLocalPath(localPath);
            cloudPath = cloudPath.ToUpperInvariant();

            try
            {
                _cachedFiles.Remove(cloudPath);
                _cachedFiles.Flush();
            }
            catch (Exception ex)
            {
                _log.Error("Exception deleting a CachedCloudFile from the database", ex);
            }

            // now delete everything under this cloud path
            cloudPath = cloudPath + "/";
            try
            {
                // Matches on the trailing slash, so removing "/A/B" clears "/A/B/C" but not the
                // sibling "/A/BC".
                var queryResult = _cachedFiles.Where(c => c.Key.StartsWith(cloudPath));
                // The query is lazy and is evaluated again by Count and by the loop, since the
                // store is not enumerated into a list first.
                if (queryResult.Count() > 0)
                {
                    _log.Debug("Removing " + queryResult.Count() + " files from the cache in folder " + localPath);
                    foreach (KeyValuePair<string,CachedCloudFile> entry in queryResult)
                    {
                        // Removes by key and value together, so an entry changed since the query
                        // ran is left in place.
                        _cachedFiles.Remove(entry);
                    }
                    _cachedFiles.Flush();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception deleting a CachedCloudFile from the database", ex);
            }
        }
    }
}
