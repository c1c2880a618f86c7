/*
 * Runs FileSynchronizer against the fixture's server with real temp folders, reaching its private
 * fields and methods by reflection. Each test starts a synchronizer through StartAsync, which
 * waits for the RequiresLogin status, then either runs SyncOnceAsync for one full pass or drives
 * the live watcher. Assertions read the server's Store directly under its lock, and the
 * synchronizer's cache through Cached. The fixture, and with it the Store, is shared by the whole
 * class, so each instance keeps its own cloud root and local folder, and Dispose stops every
 * synchronizer it started before removing the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelraTo.Synchronizer;
using Xunit;
using ZeusApi;

namespace Tests
{
    /// <summary>
    /// FileSynchronizer against the stand-in. Its start ends at the warranty check, which the
    /// stand-in refuses; the steps behind that check are run as the full sync would run them.
    /// </summary>
    public class SynchronizerTests : IClassFixture<StandInFixture>, IDisposable
    {
        /// <summary>
        /// A random folder under /Devices, so tests sharing the one server never see each other's
        /// cloud files.
        /// </summary>
        private readonly string CloudRoot = "/Devices/" + Guid.NewGuid().ToString("N") + "/Jobs";
        private readonly StandInFixture _server;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "synctest-" + Guid.NewGuid().ToString("N"));
        private readonly string _local;
        private readonly string _cachePath;
        private readonly List<FileSynchronizer> _started = new List<FileSynchronizer>();

        public SynchronizerTests(StandInFixture server)
        {
            _server = server;
            _local = Path.Combine(_dir, "Jobs");
            _cachePath = Path.Combine(_dir, "cache");
        }

        public void Dispose()
        {
            // Stopping first releases the lock file in the synced folder before the recursive
            // delete.
            foreach (var synchronizer in _started)
                synchronizer.StopSynchronizingAsync().Wait();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// GetField returns null for an unknown name, so renaming one of these private fields makes
        /// the tests fail with a NullReferenceException, not a clear message.
        /// </summary>
        private static object Private(FileSynchronizer s, string name) => typeof(FileSynchronizer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s);

        private static void SetPrivate(FileSynchronizer s, string name, object value) => typeof(FileSynchronizer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(s, value);

        private static async Task WaitFor(Func<bool> condition, int seconds = 30)
        {
            // The condition is checked before each 50 ms delay, so one already true returns at
            // once; the deadline assert fails the test after the given seconds, 30 by default.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
                Assert.True(DateTime.UtcNow < end, "timed out");
        }

        private string Local(params string[] parts) => Path.Combine(_local, Path.Combine(parts));

        private void MoveIn(string name, string text)
        {
            File.WriteAllText(Path.Combine(_dir, name), text);
            File.Move(Path.Combine(_dir, name), Local(name));
        }

        private StandInServer.Node Cloud(string path)
        {
            // The Store is shared with the server's request handling, so reads take its lock;
            // Single needs exactly one filespace named sync, and a missing node gives null.
            lock (_server.Store.Lock)
                return _server.Store.Filespaces.Single(f => f.ShortName == "sync").Nodes.GetValueOrDefault(StandInServer.Store.Norm(CloudRoot + "/" + path));
        }

        /// <summary>
        /// Assumes the node exists; callers check Cloud for null before reading the text.
        /// </summary>
        private string CloudText(string path) => Encoding.UTF8.GetString(Cloud(path).Data);

        private bool Cached(FileSynchronizer s, string localPath)
        {
            var cache = Private(s, "_cache");
            // The second slot receives Get's out value; only the bool result is used.
            var args = new object[] { localPath, null };
            return (bool)cache.GetType().GetMethod("Get").Invoke(cache, args);
        }

        /// <summary>Starts as the program does; the warranty check refuses, so the status ends RequiresLogin.</summary>
        private async Task<FileSynchronizer> StartAsync(ZeusClient client)
        {
            var synchronizer = new FileSynchronizer(client, _cachePath);
            Assert.True(await synchronizer.StartSynchronizingAsync(_local, CloudRoot, StandInFixture.User));
            _started.Add(synchronizer);
            // Start returns true before the status settles, so the status is polled.
            await WaitFor(() => synchronizer.SyncStatus == FileSyncStatus.RequiresLogin);
            return synchronizer;
        }

        /// <summary>The step after the warranty check: one pass of the full sync over the tree.</summary>
        private static async Task SyncOnceAsync(FileSynchronizer s, string root)
        {
            // Set to true so the pass runs as it would after a passed check.
            SetPrivate(s, "HaveValidWarranty", true);
            var dirTasks = new ConcurrentBag<Task>();
            // A fresh bag in place of the field, so this helper can await every directory task the
            // pass starts.
            SetPrivate(s, "_syncDirTasks", dirTasks);
            // The synchronizer's own full-sync token, not a new one, goes to the pass.
            var token = ((CancellationTokenSource)Private(s, "_fullSyncCancellation")).Token;
            await (Task)typeof(FileSynchronizer).GetMethod("SyncDirectoryAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s, new object[] { root, token });
            // The pass counts as done once no path is left in the four dictionaries of pending
            // directory, upload, download and delete work, and then every directory task has
            // finished.
            var pending = new[] { "DirTokens", "UploadTokens", "DownloadTokens", "DeleteTokens" }.Select(n => (ConcurrentDictionary<string, CancellationTokenSource>)Private(s, n)).ToList();
            await WaitFor(() => pending.All(p => p.IsEmpty));
            await Task.WhenAll(dirTasks);
        }

        /// <summary>
        /// The same time is passed for both timestamps of the upload.
        /// </summary>
        private async Task UploadToCloud(ZeusClient client, string path, string text, DateTime modified) =>
            await client.UploadFileAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), CloudRoot + "/" + path, modified, modified);

        [Fact]
        public async Task StartTakesTheLockAndStopsAtTheRefusedWarranty()
        {
            var client = await _server.LoginAsync();
            var synchronizer = await StartAsync(client);
            Assert.True(Directory.Exists(_local));
            Assert.True(Directory.Exists(_cachePath));

            // A second synchronizer on the same local folder, even with its own cache folder, is
            // refused while the first holds it.
            var second = new FileSynchronizer(client, Path.Combine(_dir, "cache2"));
            Assert.False(await second.StartSynchronizingAsync(_local, CloudRoot, StandInFixture.User));

            await synchronizer.StopSynchronizingAsync();
            // Opening with FileShare.None throws while any handle stays open, so this proves
            // stopping released the lock file.
            File.Open(Path.Combine(_local, ".spsync.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public async Task FullSyncBothWays()
        {
            var client = await _server.LoginAsync();
            Directory.CreateDirectory(Local("LocalDir"));
            File.WriteAllText(Local("local.txt"), "local");
            File.WriteAllText(Local("LocalDir", "inner.txt"), "inner");
            File.WriteAllText(Local("both.txt"), "both");
            // The 250 ms part is compared exactly after the download, so the local last-write time
            // must keep milliseconds.
            var cloudTime = new DateTime(2024, 5, 1, 8, 30, 15, 250, DateTimeKind.Utc);
            await UploadToCloud(client, "cloud.txt", "cloud", cloudTime);
            await UploadToCloud(client, "CloudDir/deep.txt", "deep", cloudTime);

            var s = await StartAsync(client);
            await SyncOnceAsync(s, _local);
            Assert.Equal(("local", "inner", "both"), (CloudText("local.txt"), CloudText("LocalDir/inner.txt"), CloudText("both.txt")));
            Assert.Equal("cloud", File.ReadAllText(Local("cloud.txt")));
            Assert.Equal(cloudTime, File.GetLastWriteTimeUtc(Local("cloud.txt")));
            Assert.Equal("deep", File.ReadAllText(Local("CloudDir", "deep.txt")));
            // Uploading a local file also records it in the cache.
            Assert.True(Cached(s, Local("local.txt")));

            // Deletes on both sides, a rename on the cloud, and both sides changing the same file.
            await client.DeleteFileAsync(CloudRoot + "/cloud.txt");
            File.Delete(Local("local.txt"));
            await client.RenameFileAsync(CloudRoot + "/CloudDir/deep.txt", "renamed.txt");
            // Worked case: with the cached cloud time T, the cloud edit is stamped T+1 min and the
            // local edit T+2 min; the newer local text keeps the name both.txt, and the cloud text
            // survives as a conflicted copy named with the user passed at start.
            var cached = Cloud("both.txt").Modified;
            await UploadToCloud(client, "both.txt", "cloud edit", cached.AddMinutes(1));
            File.WriteAllText(Local("both.txt"), "local edit");
            File.SetLastWriteTimeUtc(Local("both.txt"), cached.AddMinutes(2));

            await SyncOnceAsync(s, _local);
            await SyncOnceAsync(s, _local);
            // Since both files were cached, each delete crosses to the other side instead of being
            // undone; the cloud rename arrives as a local rename with the old name gone.
            Assert.False(File.Exists(Local("cloud.txt")));
            Assert.Null(Cloud("local.txt"));
            Assert.Equal("deep", File.ReadAllText(Local("CloudDir", "renamed.txt")));
            Assert.False(File.Exists(Local("CloudDir", "deep.txt")));
            var conflicted = "both (admin's conflicted copy).txt";
            Assert.Equal(("local edit", "cloud edit"), (CloudText("both.txt"), CloudText(conflicted)));
            Assert.Equal("cloud edit", File.ReadAllText(Local(conflicted)));

            // Started again on the same cache folder, the cache still knows the files.
            await s.StopSynchronizingAsync();
            // A new synchronizer on the same cache folder reads back the entries the first one
            // wrote.
            var again = await StartAsync(client);
            Assert.True(Cached(again, Local("LocalDir", "inner.txt")));
            Assert.True(Cached(again, Local("CloudDir", "renamed.txt")));
        }

        [Fact]
        public async Task WatcherSendsLiveChanges()
        {
            var client = await _server.LoginAsync();
            var s = await StartAsync(client);
            // StartAsync stops at the refused check, so the flag and the watcher's events are
            // switched on here by hand.
            SetPrivate(s, "HaveValidWarranty", true);
            ((FileSystemWatcher)Private(s, "_watcher")).EnableRaisingEvents = true;

            Directory.CreateDirectory(Local("WatchDir"));
            // A new local folder is mirrored as a cloud folder node.
            await WaitFor(() => Cloud("WatchDir")?.IsFolder == true);

            // Files are written beside the folder and moved in, so the watcher sees one created event.
            MoveIn("w1.txt", "one");
            // The file is listed as uploading before it reaches the cloud and the cache.
            await WaitFor(() => s.GetUploadDownloadFilesUploading().Contains(Local("w1.txt")));
            await WaitFor(() => Cloud("w1.txt") != null && Cached(s, Local("w1.txt")));
            // Kept to show that the later local rename moves this same cloud entry instead of
            // uploading a new one.
            var entryId = Cloud("w1.txt").EntryId;

            // Each write of a burst cancels the pending upload; the newest stays pending and sends the last text.
            MoveIn("burst.txt", "1");
            await Task.Delay(200);
            File.WriteAllText(Local("burst.txt"), "12");
            // A second after the last write the upload is still pending, and only the final text
            // 12 reaches the cloud.
            await Task.Delay(1000);
            Assert.Contains(Local("burst.txt"), s.GetUploadDownloadFilesUploading());
            await WaitFor(() => Cloud("burst.txt") != null && CloudText("burst.txt") == "12");

            // A change within five minutes of the cached time is left alone.
            File.WriteAllText(Local("w1.txt"), "changed");
            MoveIn("sentinel.txt", "s");
            // Once the later sentinel is on the cloud and nothing is uploading, the cloud text of
            // w1 is checked.
            await WaitFor(() => Cloud("sentinel.txt") != null && s.GetUploadDownloadFilesUploading().Length == 0);
            Assert.Equal("one", CloudText("w1.txt"));

            File.Move(Local("w1.txt"), Local("w2.txt"));
            await WaitFor(() => Cloud("w2.txt") != null && Cloud("w1.txt") == null);
            Assert.Equal(entryId, Cloud("w2.txt").EntryId);

            File.Delete(Local("w2.txt"));
            await WaitFor(() => Cloud("w2.txt") == null);

            // A delete that fails online, here on an expired session, stays cached, so the next
            // full sync deletes the cloud file instead of downloading it back.
            MoveIn("kept.txt", "k");
            await WaitFor(() => Cloud("kept.txt") != null && Cached(s, Local("kept.txt")));
            StandInServer.Session session;
            lock (_server.Store.Lock)
            {
                // Dropping the session makes the client's ticket invalid on the server, so the
                // local delete that follows fails online.
                session = _server.Store.Sessions[client.AuthorizationTicket];
                _server.Store.Sessions.Remove(session.Ticket);
            }
            File.Delete(Local("kept.txt"));
            await Task.Delay(1000);
            Assert.True(Cached(s, Local("kept.txt")));
            lock (_server.Store.Lock)
                _server.Store.Sessions.Add(session.Ticket, session);
            await SyncOnceAsync(s, _local);
            Assert.Null(Cloud("kept.txt"));
            Assert.False(File.Exists(Local("kept.txt")));
        }

        [Fact]
        public async Task DownloadReportsProgressAndKeepsTheOldFileOnFailure()
        {
            var client = await _server.LoginAsync();
            var s = await StartAsync(client);
            // ASCII text, so 200,000 characters are also 200,000 bytes, the size passed to the
            // download.
            var text = new string('d', 200_000);
            await UploadToCloud(client, "big.txt", text, DateTime.UtcNow);

            var seen = new List<(long Percent, FileSyncOperation Operation)>();
            var target = Path.Combine(_dir, "big.txt");
            // SingleOrDefault throws if more than one operation is listed, so each report also
            // checks that only the download is running.
            Assert.True(await s.DownloadFileAsync(CloudRoot + "/big.txt", target, CancellationToken.None, text.Length,
                percent => seen.Add((percent, s.SyncOperations.SingleOrDefault()))));
            Assert.Equal(text, File.ReadAllText(target));
            // The last report is 100, every report saw the Download operation for this cloud path,
            // and that operation is gone once the call returns.
            Assert.Equal(100, seen.Last().Percent);
            Assert.All(seen, p => Assert.Equal((FileSyncOperationKind.Download, CloudRoot + "/big.txt"), (p.Operation.Kind, p.Operation.CloudPath)));
            Assert.Empty(s.SyncOperations);

            File.WriteAllText(target, "old");
            // A missing cloud file returns false and leaves the existing target file untouched.
            Assert.False(await s.DownloadFileAsync(CloudRoot + "/missing.txt", target, CancellationToken.None));
            Assert.Equal("old", File.ReadAllText(target));
        }
    }

    internal static class FileSynchronizerExtensions
    {
        /// <summary>
        /// Returns the first out array of GetUploadDownloadFiles and discards the second.
        /// </summary>
        public static string[] GetUploadDownloadFilesUploading(this FileSynchronizer s)
        {
            s.GetUploadDownloadFiles(out var uploading, out _);
            return uploading;
        }
    }
}
