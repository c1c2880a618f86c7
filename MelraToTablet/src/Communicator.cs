/*
 * Runs a named-pipe command server that lets a local app drive cloud login, device registration,
 * file queries, downloads and folder sync. StartListening starts a once-a-minute registry poll
 * that toggles auto-sync, restores any saved login, then serves one request per pipe connection.
 * Each request is a command word plus follow-up strings, and the reply starts with the same word,
 * with failures sent as "fail" and a reason. Handlers share the current pipe, the login flag, the
 * reported Status and the download task, and they persist credentials and paths in the application
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Win32;
using MelraTo.Common;
using MelraTo.Synchronizer;
using SwerveApi;
using Brimeto.LandSurvey;
using ZeusApi;
using static ZeusApi.CentralExtensions;
using static ZeusApi.FileExtensions;

namespace MelraToTablet
{
    public class Communicator
    {
        /// <summary>
        /// Pipe name clients must open; only one server instance of it exists at a time.
        /// </summary>
        private readonly string _syncPipeName = "MelraToTablet";
        private ZeusClient _apiClient;
        private FileSynchronizer _synchronizer;
        /// <summary>
        /// Wrapper for the pipe of the current connection, replaced on each accept; every handler
        /// reads its follow-up arguments and writes its reply through it, so it must be set before
        /// a handler runs.
        /// </summary>
        private StreamString _pipeStream;
        /// <summary>
        /// Download state outlives a single connection: "start", "progress" and "stop" arrive as
        /// separate requests and meet through these three fields.
        /// </summary>
        private Task<bool> _downloadTask;
        private CancellationTokenSource _downloadCts;
        private long _downloadProgress;
        /// <summary>
        /// Set only by a successful LoginAsync and cleared only by LogoutAsync; HandleStatusAsync
        /// and HandleLogInfoAsync report it.
        /// </summary>
        private bool _isLoggedIn;
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string _serialNumber;
        /// <summary>
        /// Fetched once and cached, but a null result is not cached, so Licensing is asked again on
        /// the next read.
        /// </summary>
        private string SerialNumber => _serialNumber ?? (_serialNumber = Licensing.GetSerialNumber());
        /// <summary>
        /// Last state reported to the app, set by the login, logout and device handlers;
        /// HandleStatusAsync sends it as its integer value unless sync or transfer progress
        /// overrides it.
        /// </summary>
        private SyncStatus Status { get; set; }

        public Communicator(FileSynchronizer synchronizer, ZeusClient apiClient)
        {
            _apiClient = apiClient;
            _synchronizer = synchronizer;
        }

        /// <summary>
        /// Polls the current-user registry once a minute for the connection mode and mirrors it
        /// into the synchronizer's auto-sync flag. A missing key or value leaves the flag as it is;
        /// "manual" turns it off; any other value turns it on. Only the change from off to on
        /// triggers a sync, and a failed sync logs out and reports Running.
        /// </summary>
        private async void CheckRegistry()
        {
            while (true)
            {
                try
                {
                    string connection;
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Tripod Data Systems\\MelraToMobile\\Settings", false))
                    {
                        // The null-conditional covers a missing key, and the as-cast gives null
                        // for a missing value or one that is not a string.
                        connection = key?.GetValue("Connection") as string;
                    }
                    bool login = false;
                    if (connection != null)
                    {
                        if (connection == "manual")
                        {
                            _synchronizer.AutoSynchronizeEnabled = false;
                        }
                        else
                        {
                            // Read before the flag is set, so a sync is asked for only when
                            // auto-sync is just now being turned on, not on every poll.
                            if (!_synchronizer.AutoSynchronizeEnabled)
                            {
                                login = true;
                            }
                            _synchronizer.AutoSynchronizeEnabled = true;
                        }
                    }
                    if (login)
                    {
                        if (!await SyncNowAsync())
                        {
                            await LogoutAsync();
                            Status = SyncStatus.eSyncStatusRunning;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged and the loop keeps going, so one bad read does not stop
                    // later polls.
                    _log.Error("Exception checking the registry", e);
                }

                await Task.Delay(TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// Entry point. Because it is async void, the caller gets control back at the first await
        /// and never sees exceptions. CheckRegistry is started without awaiting, so it runs
        /// alongside the pipe loop. A failed restore of the previous session is logged and the
        /// server still starts.
        /// </summary>
        public async void StartListening()
        {
            CheckRegistry();

            try
            {
                await ReloginAsync();
            }
            catch (Exception e)
            {
                _log.Error("Exception logging in from the previous session", e);
            }

            while (true)
            {
                // A fresh single-instance server in message mode for each connection; the finally
                // block disposes it after one request, so a client opens a new connection for
                // every command.
                var pipe = new NamedPipeServerStream(_syncPipeName, PipeDirection.InOut, 1 /* max num of pipes */, PipeTransmissionMode.Message);
                try
                {
                    await pipe.WaitForConnectionAsync();
                    _pipeStream = new StreamString(pipe);
                    var request = await _pipeStream.ReadStringAsync();
                    // On a null request the loop waits three seconds; continue still runs the
                    // finally block, so the pipe is disposed before the next one is made.
                    if (request == null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3));
                        continue;
                    }

                    // Matching is case-insensitive on the command word, but the sub-commands and
                    // arguments the handlers read afterwards are compared exactly.
                    switch (request.ToLower())
                    {
                        case "download":
                            await HandleDownloadAsync();
                            break;

                        case "deviceshortname":
                            await HandleDeviceShortNameAsync();
                            break;

                        case "fileexists":
                            await HandleFileExists();
                            break;

                        case "getdeviceshortname":
                            await HandleGetDeviceShortNameAsync();
                            break;

                        case "getdir":
                            await HandleGetDir();
                            break;

                        case "loginfo":
                            await HandleLogInfoAsync();
                            break;

                        case "login":
                            await HandleLoginAsync();
                            break;

                        case "logout":
                            await HandleLogoutAsync();
                            break;

                        case "status":
                            await HandleStatusAsync();
                            break;

                        case "syncnow":
                            await HandleSyncNow();
                            break;

                        default:
                            _log.Error("Invalid command: " + request);
                            break;
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Exception communicating over the pipe", e);
                }
                finally
                {
                    pipe.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the download protocol. "start" reads a cloud path and a local path, rejects
        /// folders, starts the download without awaiting it and replies "ready". "progress" reports
        /// the percentage or the final result. "stop" cancels and sends no reply. Missing or bad
        /// arguments reply "fail","command", and a cloud path that is not found replies
        /// "fail","notexist".
        /// </summary>
        private async Task HandleDownloadAsync()
        {
            string command = await _pipeStream.ReadStringAsync();
            try
            {
                switch (command)
                {
                    case "start":
                        {
                            string cloudPath = await _pipeStream.ReadStringAsync();
                            string localPath = await _pipeStream.ReadStringAsync();
                            if (string.IsNullOrWhiteSpace(cloudPath) || string.IsNullOrWhiteSpace(localPath))
                            {
                                throw new ArgumentException("Missing parameters");
                            }

                            CloudFile info = await _apiClient.GetFileInfoAsync(cloudPath);
                            if (info.IsFolder)
                            {
                                await SendErrorToAppAsync("download", "isfolder");
                                break;
                            }

                            // A new start replaces the previous task and token without cancelling
                            // them, so only the latest download can be polled or stopped.
                            _downloadCts = new CancellationTokenSource();
                            _downloadTask = _synchronizer.DownloadFileAsync(cloudPath, localPath, _downloadCts.Token, info.Size, (percentComplete) =>
                            {
                                // The callback only stores the latest percentage; "progress"
                                // requests read it later.
                                _downloadProgress = percentComplete;
                            });
                            await SendMessageToAppAsync("download", new List<string> { "ready" });
                        }
                        break;

                    case "progress":
                        if (_downloadTask == null)
                        {
                            throw new ArgumentException("No download started");
                        }
                        var args = new List<string>();
                        if (_downloadTask.IsCompleted)
                        {
                            // Cancellation is checked first, and IsFaulted is checked before
                            // Result, so Result is read only for a task that ran to completion. A
                            // task that returns false counts as "fail".
                            if (_downloadTask.IsCanceled || _downloadCts.IsCancellationRequested)
                            {
                                args.Add("cancelled");
                            }
                            else if (_downloadTask.IsFaulted || !_downloadTask.Result)
                            {
                                args.Add("fail");
                            }
                            else if (_downloadTask.IsCompleted)
                            {
                                args.Add("success");
                            }

                            // The final result is reported once: the state is cleared, so a later
                            // "progress" hits the null check and replies "fail","command".
                            _downloadTask = null;
                            _downloadCts = null;
                            _downloadProgress = 0;
                        }
                        else
                        {
                            args.Add("progress");
                            // While running, the reply is "download","progress" and the stored
                            // value, for example "42".
                            args.Add(_downloadProgress.ToString());
                        }
                        await SendMessageToAppAsync("download", args);
                        break;

                    case "stop":
                        _downloadCts?.Cancel();
                        break;

                    default:
                        throw new ArgumentException("Invalid command");
                }
            }
            catch (ArgumentException)
            {
                await SendErrorToAppAsync("download", "command");
            }
            catch (ZeusApiNotFoundException)
            {
                await SendErrorToAppAsync("download", "notexist");
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Replies with a "count" message and then one "item" message per entry: name, size,
        /// modified time and folder flag, each wrapped in square brackets. An error after the count
        /// was sent still replies "fail","error", so the client may get fewer items than the count.
        /// </summary>
        private async Task HandleGetDir()
        {
            string requestedPath = await _pipeStream.ReadStringAsync();
            try
            {
                var args = new List<string>();
                var info = await _apiClient.GetFileListAsync(requestedPath);
                args.Add("count");
                args.Add(info.Files.Count().ToString());
                await SendMessageToAppAsync("getdir", args);
                foreach (CloudFile file in info.Files)
                {
                    args.Clear();
                    args.Add("item");
                    args.Add($"[{file.Name}]");
                    args.Add($"[{file.Size}]");
                    args.Add($"[{file.Modified}]");
                    args.Add(file.IsFolder ? "[true]" : "[false]");
                    await SendMessageToAppAsync("getdir", args);
                }
            }
            catch (Exception e)
            {
                _log.Debug("Error getting directory", e);
                await SendErrorToAppAsync("getdir", "error");
            }
        }

        /// <summary>
        /// Replies "true", the path and a folder flag when the cloud item exists, or "false" and
        /// the path when the API reports it missing. Any other error replies "fail","error" and
        /// nothing else.
        /// </summary>
        private async Task HandleFileExists()
        {
            string cloudPath = await _pipeStream.ReadStringAsync();
            var args = new List<string>();
            try
            {
                var info = await _apiClient.GetFileInfoAsync(cloudPath);
                args.Add("true");
                args.Add(cloudPath);
                args.Add(info.IsFolder ? "true" : "false");
            }
            catch (ZeusApiNotFoundException)
            {
                args.Add("false");
                args.Add(cloudPath);
            }
            catch (Exception e)
            {
                _log.Debug("Error getting file info", e);
                await SendErrorToAppAsync("fileexists", "error");
                return;
            }

            await SendMessageToAppAsync("fileexists", args);
        }

        /// <summary>
        /// The reply carries no result; the client learns whether the sync started only through
        /// later "status" requests.
        /// </summary>
        private async Task HandleSyncNow()
        {
            await SyncNowAsync();
            await SendMessageToAppAsync("syncnow");
        }

        /// <summary>
        /// Registers this device under a name. It expects the sub-command "name", then a name and a
        /// device type. The type "spectragnss" registers a GNSS receiver and reads two more
        /// strings, its serial number (required) and its hardware serial. Any other type uses this
        /// machine's serial for both. Only Registered saves the name and marks the session logged
        /// in.
        /// </summary>
        private async Task HandleDeviceShortNameAsync()
        {
            string command = await _pipeStream.ReadStringAsync();
            try
            {
                if (command != "name")
                {
                    throw new ArgumentException();
                }

                string name = await _pipeStream.ReadStringAsync();
                string type = await _pipeStream.ReadStringAsync();
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(type))
                {
                    throw new ArgumentException();
                }

                DeviceType deviceType = DeviceType.DataCollector;
                string serialNumber;
                string serialNumberHardware;
                if (type == "spectragnss")
                {
                    deviceType = DeviceType.GnssReceiver;
                    serialNumber = await _pipeStream.ReadStringAsync();
                    serialNumberHardware = await _pipeStream.ReadStringAsync();
                    if (string.IsNullOrWhiteSpace(serialNumber))
                    {
                        throw new ArgumentException();
                    }
                }
                else
                {
                    serialNumber = SerialNumber;
                    serialNumberHardware = SerialNumber;
                }

                var device = await _apiClient.RegisterDeviceAsync(serialNumber, name, serialNumberHardware, deviceType);
                var args = new List<string>();
                switch (device.Status)
                {
                    // Unknown and Available throw ArgumentException, so they reply "fail","error".
                    // An unlisted status throws a plain Exception that escapes to the pipe loop's
                    // handler and is logged with no reply sent.
                    case DeviceStatus.Unknown:
                        throw new ArgumentException();

                    case DeviceStatus.Registered:
                        args.Add("good");
                        args.Add("[" + name + "]");
                        Properties.Settings.Default.OlympusDeviceName = name;
                        Properties.Settings.Default.Save();
                        Status = SyncStatus.eSyncStatusLoggedIn;
                        break;

                    case DeviceStatus.Available:
                        throw new ArgumentException();

                    case DeviceStatus.NameInUse:
                        args.Add("invalid");
                        args.Add("inusename");
                        break;

                    case DeviceStatus.SerialNumberInUse:
                        args.Add("invalid");
                        args.Add("inuseserial");
                        break;

                    default:
                        throw new Exception();
                }
                await SendMessageToAppAsync("deviceshortname", args);
            }
            catch (ArgumentException)
            {
                await SendErrorToAppAsync("deviceshortname", "error");
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Looks up this machine's registration and replies under the "deviceshortname" command
        /// word. Registered replies "good" and the bracketed name, Available replies "needname",
        /// and SerialNumberInUse replies "inuse". Any exception, including the ones thrown for
        /// unexpected statuses, replies "error" and sets LoginFailure.
        /// </summary>
        private async Task HandleGetDeviceShortNameAsync()
        {
            string deviceName = Properties.Settings.Default.OlympusDeviceName;
            // The machine name only fills the reply when no name has been saved; it is not stored.
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                _log.Error("Device name not set, defaulting to machine name");
                deviceName = Environment.MachineName;
            }

            var args = new List<string>();
            try
            {
                _log.Debug("Getting device info");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var device = await _apiClient.GetDeviceInfoAsync(SerialNumber);
                _log.Debug($"Got device info, status = {device.Status}");
                _log.Debug($"Elapsed: {sw.Elapsed}");

                switch (device.Status)
                {
                    case DeviceStatus.Unknown:
                        throw new Exception();

                    case DeviceStatus.Registered:
                        args.Add("good");
                        args.Add("[" + deviceName + "]");
                        Status = SyncStatus.eSyncStatusLoggedIn;
                        break;

                    case DeviceStatus.Available:
                        args.Add("needname");
                        Status = SyncStatus.eSyncStatusInvalidCredentials;
                        break;

                    case DeviceStatus.NameInUse:
                        throw new Exception();

                    case DeviceStatus.SerialNumberInUse:
                        args.Add("inuse");
                        Status = SyncStatus.eSyncStatusInvalidCredentials;
                        break;

                    default:
                        throw new Exception();
                }
            }
            catch (Exception e)
            {
                _log.Debug("Error getting device status", e);
                args.Add("error");
                Status = SyncStatus.eSyncStatusLoginFailure;
            }
            await SendMessageToAppAsync("deviceshortname", args);
        }

        /// <summary>
        /// Replies with the saved user name, organization, decrypted password and device name, each
        /// in square brackets, then "true" or "false" for the in-memory login flag.
        /// </summary>
        private async Task HandleLogInfoAsync()
        {
            var args = new List<string>();
            args.Add("info");
            string username = Properties.Settings.Default.OlympusUsername;
            string org = Properties.Settings.Default.OlympusOrganization;
            string device = Properties.Settings.Default.OlympusDeviceName;
            string password;
            using (var securePassword = SecureIt.DecryptString(Properties.Settings.Default.OlympusPassword))
            {
                password = SecureIt.ToInsecureString(securePassword);
            }
            args.Add($"[{username}]");
            args.Add($"[{org}]");
            args.Add($"[{password}]");
            args.Add($"[{device}]");
            args.Add(_isLoggedIn ? "true" : "false");
            await SendMessageToAppAsync("loginfo", args);
        }

        /// <summary>
        /// Handles a login request. An existing session is stopped first, then three strings are
        /// read: user, organization, password. The warranty for this machine's serial must be Valid
        /// before the cloud login is tried. Each failure sends one "fail" reason (auth,
        /// warrantyexpired, warrantyerror, conn or error) and sets a matching Status. Success saves
        /// the credentials with the password encrypted, replies "good" and sets LoggedIn, but it
        /// does not start syncing.
        /// </summary>
        private async Task HandleLoginAsync()
        {
            _log.Debug("Login requested");
            if (_isLoggedIn)
            {
                await _synchronizer.StopSynchronizingAsync();
                await LogoutAsync();
            }

            Status = SyncStatus.eSyncStatusAuthenticating;

            // Read after the old session is ended, so this connection's arguments are still
            // waiting in the pipe.
            string username = await _pipeStream.ReadStringAsync();
            string organization = await _pipeStream.ReadStringAsync();
            string password = await _pipeStream.ReadStringAsync();
            if (string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(organization) ||
                string.IsNullOrWhiteSpace(password))
            {
                _log.Warn("Missing credentials");
                await SendErrorToAppAsync("login", "auth");
                Status = SyncStatus.eSyncStatusInvalidCredentials;
                return;
            }

            // Check for valid serial number
            try
            {
                _log.Debug("Getting warranty information");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var warranty = await Client.Instance.GetWarrantyInfoAsync(SwerveApi.Application.SurveyPro, SerialNumber);
                _log.Debug($"Got warranty, status = {warranty.Status}");
                _log.Debug($"Elapsed: {sw.Elapsed}");

                switch (warranty.Status)
                {
                    case WarrantyStatus.Expired:
                        await SendErrorToAppAsync("login", "warrantyexpired");
                        Status = SyncStatus.eSyncStatusWarrantyExpired;
                        return;

                    case WarrantyStatus.Valid:
                        break;

                    default:
                        await SendErrorToAppAsync("login", "warrantyerror");
                        Status = SyncStatus.eSyncStatusWarrantyError;
                        return;
                }
            }
            catch (Exception e)
            {
                // Any exception from the warranty lookup, not only a network error, is reported to
                // the app as "conn".
                await SendErrorToAppAsync("login", "conn");
                Status = SyncStatus.eSyncStatusNoConnection;
                return;
            }

            try
            {
                _log.Debug("Logging in");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // LoginAsync either returns true or throws, so the settings are saved on every
                // path that reaches the reply.
                if (await LoginAsync(username, organization, password))
                {
                    _log.Debug("Success logging in!");
                    _log.Debug($"Elapsed: {sw.Elapsed}");
                    Properties.Settings.Default.OlympusUsername = username;
                    Properties.Settings.Default.OlympusOrganization = organization;
                    using (var securePassword = SecureIt.ToSecureString(password))
                    {
                        Properties.Settings.Default.OlympusPassword = SecureIt.EncryptString(securePassword);
                    }
                    Properties.Settings.Default.Save();
                }
            }
            catch (ZeusApiUnauthorizedException e)
            {
                _log.Warn("Login unauthorized");
                await SendErrorToAppAsync("login", "auth");
                Status = SyncStatus.eSyncStatusInvalidCredentials;
                return;
            }
            catch (Exception e)
            {
                _log.Error("Login error", e);
                await SendErrorToAppAsync("login", "error");
                Status = SyncStatus.eSyncStatusNoConnection;
                return;
            }

            var args = new List<string>();
            args.Add("good");
            await SendMessageToAppAsync("login", args);

            Status = SyncStatus.eSyncStatusLoggedIn;
        }

        /// <summary>
        /// Ends the session through LogoutAsync even when not logged in, replies "logout" with no
        /// arguments and reports Running. The synchronizer is not stopped here.
        /// </summary>
        private async Task HandleLogoutAsync()
        {
            _log.Debug("Logout requested");
            await LogoutAsync();
            await SendMessageToAppAsync("logout");
            Status = SyncStatus.eSyncStatusRunning;
            _log.Debug("Logged out");
        }

        /// <summary>
        /// Replies with the status code, percent complete, current file name and last sync time.
        /// While logged in, LoggedIn is refined to UpToDate or Sync from the synchronizer state.
        /// Any active operation overrides all of that with Downloading or Uploading.
        /// </summary>
        private async Task HandleStatusAsync()
        {
            _log.Debug("Status requested");
            var args = new List<string>();
            // Basic status check, modify if can't login or still authenticating, etc.
            var status = Status;
            if (_isLoggedIn && Status == SyncStatus.eSyncStatusLoggedIn)
            {
                if (_synchronizer.SyncStatus == FileSyncStatus.Complete)
                {
                    status = SyncStatus.eSyncStatusUpToDate;
                }
                else if (_synchronizer.SyncStatus == FileSyncStatus.InProgress)
                {
                    status = SyncStatus.eSyncStatusSync;
                }
            }

            // If we have any currently active operations use those instead
            int percentComplete = 0;
            string file = "---";
            // Picks the operation with the highest percentage, so with uploads at 30 and 80
            // percent the reply shows the 80 percent file.
            var operation = _synchronizer.SyncOperations.OrderByDescending(o => o.PercentComplete).FirstOrDefault();
            if (operation != null)
            {
                file = Path.GetFileName(operation.CloudPath);
                percentComplete = (int)operation.PercentComplete;
                status = operation.Kind == FileSyncOperationKind.Download ? SyncStatus.eSyncStatusDownloading : SyncStatus.eSyncStatusUploading;
            }

            args.Add($"{(int)status}");
            args.Add($"{percentComplete}");
            args.Add(file);
            _log.DebugFormat("Reporting status: {0} {1} {2}%", status, file, percentComplete);

            string lastUpdate;
            // The time is sent only when the sync state is Complete or InProgress and a sync has
            // happened. It is converted to UTC as 14 digits, for example 20240105093000; otherwise
            // 14 zeros are sent.
            if ((_synchronizer.SyncStatus == FileSyncStatus.Complete || _synchronizer.SyncStatus == FileSyncStatus.InProgress) &&
                _synchronizer.LastSyncTime > DateTime.MinValue)
            {
                lastUpdate = _synchronizer.LastSyncTime.ToUniversalTime().ToString("yyyyMMddHHmmss");
                args.Add(lastUpdate);
            }
            else
            {
                args.Add("00000000000000");
            }
            await SendMessageToAppAsync("status", args);
        }

        private async Task SendErrorToAppAsync(string command, string error)
        {
            _log.Info($"SendErrorToApp {command} -> {error}");
            var args = new List<string>();
            args.Add("fail");
            args.Add(error);
            await SendMessageToAppAsync(command, args);
        }

        /// <summary>
        /// Writes the command word first, then each argument as its own string, in order; with no
        /// arguments the reply is just the command word.
        /// </summary>
        private async Task SendMessageToAppAsync(string command, IEnumerable<string> args = null)
        {
            await _pipeStream.WriteStringAsync(command);
            if (args != null)
            {
                foreach (string arg in args)
                {
                    await _pipeStream.WriteStringAsync(arg);
                }
            }
        }

        /// <summary>
        /// Starts a full sync between the saved local path and cloud path for the saved user. When
        /// no cloud path is saved, one is built under /Devices/ from the saved device name. If the
        /// start fails, the synchronizer is stopped and false is returned.
        /// </summary>
        private async Task<bool> SyncNowAsync()
        {
            string username = Properties.Settings.Default.OlympusUsername;
            string localPath = Properties.Settings.Default.LocalSyncPath;
            string cloudPath = Properties.Settings.Default.CloudSyncPath;
            if (string.IsNullOrWhiteSpace(cloudPath))
            {
                _log.Error("Cloud path was not set!");
                cloudPath = "/Devices/" + Properties.Settings.Default.OlympusDeviceName + "/Survey Pro Jobs";
            }
            // Called before starting, so the run compares every file instead of only changes since
            // the last run.
            _synchronizer.ForceFullSync();

            if (!await _synchronizer.StartSynchronizingAsync(localPath, cloudPath, username))
            {
                await _synchronizer.StopSynchronizingAsync();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restores the session at startup, but only when the last run ended logged in. It needs
        /// all three saved credentials and a Valid warranty, then logs in and, if auto-sync is on,
        /// starts syncing. Every failure returns early and leaves Status unchanged; a failed sync
        /// also logs out, which clears the saved logged-in flag.
        /// </summary>
        public async Task ReloginAsync()
        {
            if (!Properties.Settings.Default.OlympusLoggedIn)
            {
                return; // Nothing to do
            }
            _log.Debug("Logging in from previous session.");
            var username = Properties.Settings.Default.OlympusUsername;
            var org = Properties.Settings.Default.OlympusOrganization;
            var device = Properties.Settings.Default.OlympusDeviceName;
            string password;
            using (var securePassword = SecureIt.DecryptString(Properties.Settings.Default.OlympusPassword))
            {
                password = SecureIt.ToInsecureString(securePassword);
            }

            if (string.IsNullOrWhiteSpace(username)
                || string.IsNullOrWhiteSpace(org)
                || string.IsNullOrWhiteSpace(password))
            {
                _log.Debug("Missing credentials!");
                return;
            }

            // Check for valid serial number
            try
            {
                _log.Debug("Getting warranty information");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var warranty = await Client.Instance.GetWarrantyInfoAsync(SwerveApi.Application.SurveyPro, SerialNumber);
                _log.Debug("Got warranty info, status = " + warranty.Status);
                _log.Debug($"Elapsed: {sw.Elapsed}");

                if (warranty.Status != WarrantyStatus.Valid)
                {
                    _log.Warn("Warranty is not valid");
                    return;
                }
            }
            catch (Exception e)
            {
                _log.Debug("Exception getting warranty info", e);
                return;
            }

            try
            {
                _log.Debug("Logging in");
                if (await LoginAsync(username, org, password))
                {
                    _log.Debug("Success logging in!");
                    if (_synchronizer.AutoSynchronizeEnabled)
                    {
                        if (!await SyncNowAsync())
                        {
                            await LogoutAsync();
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error logging in", e);
                return;
            }

            Status = SyncStatus.eSyncStatusLoggedIn;
        }

        /// <summary>
        /// Logs in as a sync-tablet client and asks about this machine's registration. If it is
        /// registered and named, the server's name replaces the saved one when they differ beyond
        /// letter case, and the cloud sync path is rebuilt from it. The settings, including that
        /// path, are saved only after success. It returns true or rethrows, so callers never see
        /// false.
        /// </summary>
        private async Task<bool> LoginAsync(string username, string organization, string password)
        {
            try
            {
                await _apiClient.LoginAsync(username, password, organization, ClientType.SyncTablet);
                var info = await _apiClient.GetDeviceInfoAsync(SerialNumber);
                // An unregistered or unnamed device leaves the saved name and cloud path as they
                // were, and the login still succeeds.
                if (info.Status == DeviceStatus.Registered && info.Name != null)
                {
                    if (!info.Name.Equals(Properties.Settings.Default.OlympusDeviceName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _log.WarnFormat("Device name has been changed from '{0}' to '{1}'.", Properties.Settings.Default.OlympusDeviceName, info.Name);
                        Properties.Settings.Default.OlympusDeviceName = info.Name;
                    }
                    var path = "/Devices/" + Properties.Settings.Default.OlympusDeviceName + "/Survey Pro Jobs";
                    Properties.Settings.Default.CloudSyncPath = path;
                    _log.Debug($"Cloud synchronization path is: {path}");
                }

                _isLoggedIn = true;
            }
            catch (Exception e)
            {
                _log.Error("Exception logging in", e);
                throw;
            }

            Properties.Settings.Default.OlympusLoggedIn = true;
            Properties.Settings.Default.Save();
            return _isLoggedIn;
        }

        /// <summary>
        /// Calls the remote logout only while logged in, and logs and swallows its errors. The
        /// saved and in-memory logged-in flags are always cleared, so the next startup does not try
        /// to restore the session.
        /// </summary>
        private async Task LogoutAsync()
        {
            if (_isLoggedIn)
            {
                try
                {
                    await _apiClient.LogoutAsync();
                }
                catch (Exception e)
                {
                    _log.Error("Exception logging out", e);
                }
            }
            Properties.Settings.Default.OlympusLoggedIn = false;
            Properties.Settings.Default.Save();
            _isLoggedIn = false;
        }
    }
}
