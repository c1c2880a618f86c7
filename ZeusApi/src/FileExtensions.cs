using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZeusApi.LANTALIA;


namespace ZeusApi
    {
    /// <summary>
    /// Summary information on LANTALIA based file management.
    /// These methods wrap corresponding methods in ZeusClient, providing support for common file management operations.
    /// </summary>
    /// <remarks>
    /// The ZeusClient class provides generalized communication support for calling LANTALIA APIs.
    /// </remarks>
    public static class FileExtensions
        {
        /// <summary>
        /// Helper method to convert LANTALIA result to CloudFile object.
        /// </summary>
        private static CloudFile CloudFileFromDirEntry (string folder, DirEntry item)
            {
            // The server's CreateTime and ModifyTime must both be present, because .Value throws
            // on a missing one. Their ticks are tagged as UTC as they stand, with no conversion.
            var result = new CloudFile()
                {
                Name = item.EntryName,
                EntryId = item.EntryId,
                IsFolder = item.IsFolder,
                Path = folder,
                MD5 = item.MD5Hash,
                Created = new DateTime (item.CreateTime.Value.Ticks, DateTimeKind.Utc),
                Modified = new DateTime (item.ModifyTime.Value.Ticks, DateTimeKind.Utc),
                ModifiedMember = item.ModifyMemberDisplayName,
                };

            // Size is copied only for files that report one. A folder keeps the default Size
            // whatever the entry holds.
            if (!result.IsFolder)
                {
                if (item.Size.HasValue)
                    {
                    result.Size = item.Size.Value;
                    }
                }

            return result;
            }

        /// <summary>
        /// Checks for the last directory entry change
        /// </summary>
        public static async Task<DateTime> GetFolderChangeTime (this ZeusClient client, string folder)
            {
            // Backslashes become forward slashes, and each "//" collapses once in a single pass.
            // For example, "a\\b" becomes "a/b", while "a///b" becomes "a//b".
            folder = folder.Replace ('\\', '/').Replace ("//", "/");
            // The listing call is sent a folder path that always ends in "/".
            if (!folder.EndsWith ("/"))
                {
                folder = folder + "/";
                }

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path",        folder},
                {"recursive",   "yes"},
                };

            LastDirChangeResponse entry = await client.LantaliaPostAsync<LastDirChangeResponse>
                (
                    "lastdirchange",
                    paramlist
                );

            // Convert to local time
            var timestamp = client.ConvertFromLantaliaTime (entry.LastUpdatedDateTime);
            return timestamp;
            }

        /// <summary>
        /// Get a list of folders and files in the specified directory.
        /// </summary>
        /// <param name="client">Current Zeus client object.</param>
        /// <param name="folder">Folder name, must end with the / character (this is an optional characteristic of .NET, could be dropped).</param>
        public static async Task<CloudFolder> GetFileListAsync (this ZeusClient client, string folder)
            {
            folder = folder.Replace ('\\', '/').Replace ("//", "/");
            if (!folder.EndsWith ("/"))
                {
                folder = folder + "/";
                }

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path",        folder},
                {"recursive",   "false"},
                };

            DirResponse listingResponse = await client.LantaliaPostAsync<DirResponse>
                (
                    "dir",
                    paramlist
                );

            // The listing response describes the folder itself, and it is converted with the same
            // helper used for its entries.
            var diritem = FileExtensions.CloudFileFromDirEntry (folder, listingResponse);

            var filelist = new List<CloudFile>();
            // An empty folder may come back with no Entries, and that gives an empty Files list
            // instead of an error.
            if (listingResponse.Entries != null)
                {
                foreach (var item in listingResponse.Entries)
                    {
                    var cloudFile = FileExtensions.CloudFileFromDirEntry (folder, item);
                    filelist.Add (cloudFile);
                    }
                }
            return new CloudFolder(){ Folder = diritem, Files = filelist };
            }

        /// <summary>
        /// Get structured file information object for a specific path.
        /// </summary>
        /// <remarks>
        /// You cannot use this method to get "/" and "\" folder alias's.
        /// </remarks>
        public static async Task<CloudFile> GetFileInfoAsync (this ZeusClient client, string cloudFilePathName)
            {
            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");
            // The parent path is used for the Path of the result, so the file name is not repeated
            // in it.
            string folder = client.GetPathname (cloudFilePathName);

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path", cloudFilePathName}
                };
            var listingResponse = await client.LantaliaPostAsync<DirResponse>
                (

                    "dir",
                    paramlist
                );

            CloudFile result = null;
            // For a folder path, the response itself is the folder. For a file path, the file is
            // the first entry. Anything else is reported as a ZeusApiNetworkException.
            if (listingResponse.IsFolder)
                {
                result = FileExtensions.CloudFileFromDirEntry (folder, listingResponse);
                }
            else if (listingResponse.Entries != null && listingResponse.Entries.Count() > 0)
                {
                var item = listingResponse.Entries.First();
                result = FileExtensions.CloudFileFromDirEntry (folder, item);
                }
            else
                {
                throw new ZeusApiNetworkException();
                }

            return result;
            }


        /// <summary>
        /// Delete the specified file or folder.
        /// </summary>
        /// <remarks>
        /// Not sure what happens if the specified file or folder doesn't exist.
        /// </remarks>
        public static async Task DeleteFileAsync (this ZeusClient client, string cloudFilePathName)
            {
            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path",        cloudFilePathName}
                };
            // The response is not checked here, so success depends only on LantaliaPostAsync not
            // throwing.
            DirResponse response = await client.LantaliaPostAsync<DirResponse>
                (
                    "del",
                    paramlist
                );
            }

        /// <summary>
        /// LANTALIA-based. Get list of deleted files and folders.
        /// </summary>
        /// <param name="client">Current Zeus client object.</param>
        /// <param name="folder"></param>
        /// <param name="recursive">Boolean indicating if you want a recursive listing or not :).</param>
        public static async Task<List<CloudFile>> GetDeletedFileListAsync (this ZeusClient client, string folder, bool recursive)
            {
            folder = folder.Replace ('\\', '/').Replace ("//", "/");
            if (!folder.EndsWith ("/"))
                {
                folder = folder + "/";
                }

            // The result holds deleted folders first and then deleted files, taken from two
            // separate requests that use the same folder and recursion setting.
            var deletedItems = new List<CloudFile>();
            {
            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path",        folder},
                {"recursive", recursive ? "true" : "false"}
                };
            DeletedResponse listingResponse = await client.LantaliaPostAsync<DeletedResponse>
                (
                    "getdeletedfolders",
                    paramlist
                );

            if (listingResponse.Folders != null)
                {
                    foreach (var item in listingResponse.Folders)
                    {
                    // Deleted entries carry a full path in EntryName, so it is split into Name and
                    // Path here.
                    var cloudFile = new CloudFile()
                        {
                        Name = client.GetFilename (item.EntryName),
                        Path = client.GetPathname (item.EntryName),
                        EntryId = item.EntryId,
                        IsFolder = true,
                        Modified = client.ConvertFromLantaliaTime (item.ModifyTime.Value),
                        ModifiedMember = item.ModifyMemberDisplayName,
                        Size = item.Size
                        };

                    deletedItems.Add (cloudFile);
                    }
                }
            }

            {
            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path",        folder},
                {"recursive", recursive ? "true" : "false"}
                };
            DeletedResponse listingResponse = await client.LantaliaPostAsync<DeletedResponse>
                (
                    "getdeletedfiles",
                    paramlist
                );

            if (listingResponse.Files != null)
                {
                foreach (var item in listingResponse.Files)
                    {
                    var cloudFile = new CloudFile()
                        {
                        Name = client.GetFilename (item.EntryName),
                        Path = client.GetPathname (item.EntryName),
                        EntryId = item.EntryId,
                        IsFolder = false,
                        Modified = client.ConvertFromLantaliaTime (item.ModifyTime.Value),
                        ModifiedMember = item.ModifyMemberDisplayName,
                        Size = item.Size
                        };

                    deletedItems.Add (cloudFile);
                    }
                }
            }

            return deletedItems;
            }


        /// <summary>
        /// Undeletes a deleted folder.
        /// </summary>
        /// <param name="client">Current Zeus client object.</param>
        /// <param name="entryId">Entry identifier.</param>
        /// <param name="cloudFilePathName">SDK file or folder (destination).</param>
        /// <param name="merge">Flag indicating if the restoration should merge (overwrite any newer) or not.</param>
        /// <remarks>
        /// </remarks>
        public static async Task<CloudFile> UndeleteFolderAsync (this ZeusClient client, string entryId, string cloudFilePathName, bool merge)
            {
            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");

            // The delete cookie identifies which deleted item to restore, and path gives where it
            // goes.
            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"deletecookie", entryId},
                {"merge", merge ? "true" : "false"},
                {"path",        cloudFilePathName}
                };
            UndeleteResponse info = await client.LantaliaPostAsync<UndeleteResponse>
                (
                    "undeletefolder",
                    paramlist
                );

            CloudFile newfile = null;
            // A folder restore must answer with a folder entry; any other answer is treated as a
            // failed call.
            if (info.IsFolder)
                {
                newfile = FileExtensions.CloudFileFromDirEntry (client.GetPathname (cloudFilePathName), info);
                // EntryId is replaced with the delete cookie from the response, not the entry's
                // own id.
                newfile.EntryId = info.DeleteCookie;
                // Any reported conflict marks the restored item, but the conflicts themselves are
                // not returned.
                if (info.Conflicts.Count > 0)
                    {
                    newfile.IsConflicted = true;
                    }
                }
            else
                {
                throw new ZeusApiNetworkException ("Unexpected results from UndeleteFileAsync");
                }

            return newfile;
            }

        /// <summary>
        /// Undeletes a deleted file.
        /// </summary>
        /// <param name="client">Current Zeus client object.</param>
        /// <param name="entryId">Entry identifier.</param>
        /// <param name="cloudFilePathName">SDK file or folder (destination).</param>
        /// <param name="overwrite">Flag indicating if the restoration should merge (overwrite any newer) or not.</param>
        /// <remarks>
        /// </remarks>
        public static async Task<CloudFile> UndeleteFileAsync (this ZeusClient client, string entryId, string cloudFilePathName, bool overwrite)
            {
            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"deletecookie", entryId},
                {"overwrite", overwrite ? "true" : "false"},
                {"path",        cloudFilePathName}
                };
            UndeleteResponse info = await client.LantaliaPostAsync<UndeleteResponse>
                (
                    "undeletefile",
                    paramlist
                );

            CloudFile newfile = null;
            // A file restore must answer with a non-folder response that has at least one entry;
            // the first entry is the restored file.
            if (!info.IsFolder && info.Entries != null && info.Entries.Count() > 0)
                {
                var item = info.Entries.First();
                newfile = FileExtensions.CloudFileFromDirEntry (client.GetPathname (cloudFilePathName), item);
                newfile.EntryId = info.DeleteCookie;
                if (info.Conflicts.Count > 0)
                    {
                    newfile.IsConflicted = true;
                    }
                }
            else
                {
                throw new ZeusApiNetworkException ("Unexpected results from UndeleteFileAsync");
                }

            return newfile;
            }


        /// <summary>
        /// Renames the specified file. Currently you can only rename a file, not a folder.
        /// </summary>
        /// <param name="client">Current Zeus client object.</param>
        /// <param name="cloudFilePathName">Full path and name for the existing file.</param>
        /// <param name="renamedFilename">(Could be a full path) and name for the new file name.</param>
        /// <returns>New file object. Other properties (member name, permissions, etc.) are not updated.</returns>
        public static async Task<CloudFile> RenameFileAsync (this ZeusClient client, string cloudFilePathName, string renamedFilename)
            {
            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");
            // The new name is joined to the existing parent folder, so renamedFilename is taken as
            // relative to that folder.
            var renamedCloudFilePathName = client.GetPathname (cloudFilePathName) + renamedFilename;

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path", cloudFilePathName},
                {"newPath", renamedCloudFilePathName}
                };
            ApiResponse result = await client.LantaliaPostAsync<ApiResponse>
                (
                    "ren",
                    paramlist
                );
            // The rename answer is not used; the file's details are read again from its new path.
            var newFileInfo = await client.GetFileInfoAsync (renamedCloudFilePathName);
            return newFileInfo;
            }

        /// <summary>
        /// Creates a new folder.
        /// </summary>
        public static async Task<CloudFile> MakeDirectoryAsync (this ZeusClient client, string folder)
            {
            folder = folder.Replace ('\\', '/').Replace ("//", "/");
            if (!folder.EndsWith ("/"))
                {
                folder = folder + "/";
                }

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceId", client.FilespaceId},
                {"path", folder},
                {"force", "true"}, // Force naming of new folder if one already exists with the specified name
                };
            PutResponse result = await client.LantaliaPostAsync<PutResponse>
                (
                    "mkdir",
                    paramlist
                );
            var newFileInfo = await client.GetFileInfoAsync (result.Path);
            return newFileInfo;
            }


        /// <summary>
        /// Get the LANTALIA-based Cloud system thumbnail for this file.
        /// </summary>
        public static async Task GetThumbnailAsync (this ZeusClient client, string cloudFilePathName, ThumbnailSize size, Stream targetStream)
            {
            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");

            var paramlist = new Dictionary<string, string>
                {
                {"filespaceid", client.FilespaceId},
                {"path", Uri.EscapeDataString (cloudFilePathName)},
                {"type", size == ThumbnailSize.Regular ? "regular" : "large"}
                };
            await client.LantaliaGetStreamAsync ("getthumbnail", paramlist, CancellationToken.None, targetStream, null);
            }


        /// <summary>
        /// Get the URL for calling LANTALIA internals directly.
        /// </summary>
        /// <remarks>
        /// WARNING: This URL includes the user's authorization ticket, so it may not be suitable for anything shared with end users.
        /// </remarks>
        public static string GetFileDownloadUrl (this ZeusClient client, string cloudFilePathName)
            {
            // Only the path is escaped; the filespace id and ticket go into the URL as they are.
            // The path is not normalised first, so any backslashes stay in it.
            return new Uri (client.ServerUrl + "/lantalia/getfile" + "?path=" + Uri.EscapeDataString (cloudFilePathName) + "&filespaceid=" + client.FilespaceId + "&ticket=" + client.AuthorizationTicket).AbsoluteUri;
            }



        /// <summary>
        /// Upload a file.
        /// </summary>
        /// <remarks>
        /// Useful for streaming the upload from a MemoryStream.
        /// 
        /// Stream s = File.OpenRead (localfile);
        /// resultInfo = client.UploadFileAsync (s, cloudPathName, createTime, modifyTime);
        ///
        /// Uses 'putfile' to accomplish the upload. Will return file not found HTTP 404 if you specify a blank upload target name.
        ///
        /// Upload methods will not call LantaliaPostAsync - because the response to upload file does not return and "OK" as all other methods do.
        ///
        /// Cloud Files team is aware this method returns no OK string.
        /// </remarks>
        public static Task<CloudFile> UploadFileAsync (this ZeusClient client, Stream readStream, string cloudFilePathName, DateTime createTime, DateTime modifyTime)
            {
            // This overload has no cancellation and no progress reporting.
            return FileExtensions.UploadFileAsync (client, readStream, cloudFilePathName, createTime, modifyTime, CancellationToken.None, null);
            }


        /// <summary>
        /// Lantalia authenticated file upload.
        /// </summary>
        /// <remarks>
        /// The folder data structures will be created automatically if they do not currently exist.
        /// </remarks>
        public static async Task<CloudFile> UploadFileAsync (this ZeusClient client, Stream readStream, string cloudFilePathName, DateTime createTime, DateTime modifyTime, CancellationToken cancellationToken, Action<long> progress = null)
            {
            EventHandler<HttpProgressEventArgs> eventHandler = delegate (object sender, HttpProgressEventArgs e)
                {
                // The handler forwards the running byte count from the HTTP progress event; with
                // no progress callback it does nothing, so callers may pass null.
                progress?.Invoke (e.BytesTransferred);
                };

            // The login check runs before the URL is built because the upload calls the HTTP
            // client directly and does not go through LantaliaPostAsync.
            client.EnsureLoggedIn();

            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");
            var filename = client.GetFilename (cloudFilePathName);
            var folder = client.GetPathname (cloudFilePathName);

            // The upload posts the raw stream, so the parameters go in the query string rather
            // than a form body. Only the path is escaped here.
            var url = "putfile";
            url += "?filespaceid=" + client.FilespaceId;
            url += "&path=" + Uri.EscapeDataString (cloudFilePathName);
            // replace=true lets the upload overwrite an existing file at the same path.
            url += "&replace=true";

            // The create and modify times are sent in the server's time format so the stored file
            // keeps the caller's timestamps.
            url += "&createtime=" + client.FormatLantaliaTime (createTime);
            url += "&modifytime=" + client.FormatLantaliaTime (modifyTime);

            // Only a ZeusApiRateLimitException leads to another attempt; every other exception is
            // rethrown at once. The loop runs while attempt <= 5, so there are at most six tries
            // in all.
            var attempt = 0;
            var startPosition = readStream.CanSeek ? readStream.Position : 0;
            do
                {
                try
                    {
                    if (attempt > 0)
                        {
                        // The wait grows with each retry: 10 seconds before the second try, then
                        // 20, 30, 40 and 50 seconds, about 150 seconds of waiting in all. A
                        // cancellation during the wait ends the upload with an exception.
                        await Task.Delay (TimeSpan.FromSeconds (attempt * 10), cancellationToken);

                        if (cancellationToken.IsCancellationRequested)
                            {
                            throw new OperationCanceledException();
                            }

                        // A retry sends the stream again from where it stood at the first try.
                        readStream.Position = startPosition;
                        }

                    // Each attempt wraps the same readStream in new content, which leaves the
                    // caller's stream open for a retry and for the caller.
                    using (var content = new LeaveOpenStreamContent (readStream))
                        {
                        // The progress handler is given to this client so the upload reports bytes
                        // as they are sent.
                        using (var httpClient = client.GetHttpClient (null, eventHandler))
                            {
                            // Large uploads can run a long time, so the two hour limit replaces
                            // the client's default timeout.
                            httpClient.Timeout = TimeSpan.FromHours (2);

                            var response = await httpClient.PostAsync (url, content, cancellationToken);

                            // The body is read and parsed before the status is checked, so
                            // EnsureApiSuccess can judge both the HTTP status and the parsed
                            // result.
                            var strResponse = await response.Content.ReadAsStringAsync();
                            var putresult = JsonConvert.DeserializeObject<PutResponse> (strResponse);

                            client.EnsureApiSuccess (response.StatusCode, putresult, "putfile");

                            // The server may store the file under a different path than requested,
                            // so the details are fetched using the path it returns.
                            return await FileExtensions.GetFileInfoAsync (client, putresult.Path);
                            }
                        }
                    }
                catch (ZeusApiUnauthorizedException)
                    {
                    throw;
                    }
                catch (ZeusApiRateLimitException)
                    {
                    attempt++;
                    }
                catch (ZeusApiNetworkException)
                    {
                    throw;
                    }
                catch (OperationCanceledException)
                    {
                    throw;
                    }
                catch (Exception)
                    {
                    throw;
                    }
                } while (attempt <= 5);

            // This is reached only after the sixth rate limited attempt.
            throw new ZeusApiNetworkException ("LantaliaUploadFileAsync -> Retry limit for download was reached");
            }


        /// <summary>
        /// Stream content that does not close the stream it sends, which stays the caller's.
        /// </summary>
        private class LeaveOpenStreamContent : StreamContent
            {
            public LeaveOpenStreamContent (Stream content) : base (content)
                {
                }

            protected override void Dispose (bool disposing)
                {
                }
            }


        /// <summary>
        /// Lantalia authenticated file download.
        /// </summary>
        public static async Task DownloadFileAsync (this ZeusClient client, string cloudFilePathName, Stream target)
            {
            // This overload has no cancellation and no progress reporting.
            await FileExtensions.DownloadFileAsync (client, cloudFilePathName, CancellationToken.None, target, null);
            }


        /// <summary>
        /// Lantalia authenticated file download.
        /// </summary>
        public static async Task DownloadFileAsync (this ZeusClient client, string cloudFilePathName, CancellationToken cancellationToken, Stream targetStream, Action<long> progress = null)
            {
            cloudFilePathName = cloudFilePathName.Replace ('\\', '/').Replace ("//", "/");
            var paramlist = new Dictionary<string, string>
                {
                {"filespaceid", client.FilespaceId},
                {"path", Uri.EscapeDataString (cloudFilePathName)}
                };
            await client.LantaliaGetStreamAsync ("getfile", paramlist, cancellationToken, targetStream, progress);
            }
        }
    }
