using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;
using ZeusApi;
using ZeusApi.Admin;

namespace Tests
{
    /// <summary>
    /// xUnit builds one StandInFixture for the whole class and hands it to every test-class
    /// instance. Members and FilespacesAndGroups assert exact totals, so they hold only while no
    /// other test adds members or filespaces to the seeded organization.
    /// </summary>
    public class ApiTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _server;

        public ApiTests(StandInFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// The stream starts at position 0 and holds the UTF-8 bytes of text; "hello" gives 5
        /// bytes, the Size the upload test expects.
        /// </summary>
        private static MemoryStream Content(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Downloads into memory and decodes as UTF-8 so tests can compare contents as strings; any
        /// client exception reaches the test unchanged.
        /// </summary>
        private static async Task<string> DownloadAsync(ZeusClient client, string path)
        {
            var target = new MemoryStream();
            await client.DownloadFileAsync(path, target);
            return Encoding.UTF8.GetString(target.ToArray());
        }

        /// <summary>
        /// Covers a password sign-in, a sign-in again from a ticket, authentication set straight
        /// from a ticket, and logout ending the session.
        /// </summary>
        [Fact]
        public async Task SignInAndOut()
        {
            var client = await _server.LoginAsync();
            var sync = _server.Store.Filespaces.Single(f => f.ShortName == "sync");
            Assert.Equal(sync.FilespaceId, client.FilespaceId);
            Assert.True(client.IsServiceAlive());
            Assert.Equal(StandInFixture.User, (await client.GetMemberAsync()).ShortName);

            // A fresh client signs in again from the first client's ticket alone and is expected
            // to land in the same sync filespace.
            var again = _server.NewClient();
            var member = await again.ReLoginAsync(client.AuthorizationTicket, null, ClientType.SyncTablet);
            Assert.Equal(sync.FilespaceId, again.FilespaceId);
            Assert.True(member.Administrator);

            var byTicket = _server.NewClient();
            // A filespace id of only whitespace is refused, while the real id is accepted and lets
            // the client list the root without a sign-in call of its own.
            Assert.False(byTicket.SetAuthentication(client.AuthorizationTicket, " "));
            Assert.True(byTicket.SetAuthentication(client.AuthorizationTicket, client.FilespaceId));
            Assert.NotNull((await byTicket.GetFileListAsync("/")).Folder);
            byTicket.ClearAuthentication();
            Assert.Null(byTicket.AuthorizationTicket);

            // The client named again signed in from this ticket, so its failure afterwards shows
            // that logout ends the session on the server, not just the client's copy of the
            // ticket.
            await client.LogoutAsync();
            Assert.Null(client.AuthorizationTicket);
            await Assert.ThrowsAsync<ZeusApiUnauthorizedException>(() => again.GetFileListAsync("/"));
        }

        [Fact]
        public async Task BrowseAndManageFiles()
        {
            var client = await _server.LoginAsync();
            // /Manage is never created on its own; the change-time check below relies on it being
            // made here as a missing parent.
            var folder = await client.MakeDirectoryAsync("/Manage/Jobs");
            Assert.True(folder.IsFolder);
            Assert.Equal("Jobs", folder.Name);

            // Carries 40 milliseconds, so the equality checks below fail if the round trip drops
            // sub-second precision or shifts the time out of UTC.
            var created = new DateTime(2024, 3, 7, 14, 5, 9, 40, DateTimeKind.Utc);
            var modified = created.AddHours(1);
            var uploaded = await client.UploadFileAsync(Content("hello"), "/Manage/Jobs/a.job", created, modified);
            Assert.Equal(5, uploaded.Size);
            // Compared as lowercase hex, so a digest in upper case would fail.
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", uploaded.MD5);
            Assert.Equal(created, uploaded.Created);
            Assert.Equal(modified, uploaded.Modified);
            // Path is the containing folder with a trailing slash; the file name is carried
            // separately in Name.
            Assert.Equal("/Manage/Jobs/", uploaded.Path);

            var listing = await client.GetFileListAsync("/Manage/Jobs");
            Assert.Equal("a.job", Assert.Single(listing.Files).Name);
            // Only checks that the time falls within the last minute, which leaves room for clock
            // differences between client and server.
            Assert.True((await client.GetFolderChangeTime("/Manage")) > DateTime.UtcNow.AddMinutes(-1));

            // The second argument is a bare new name, not a path, so the file stays in
            // /Manage/Jobs; its entry id is expected to survive.
            var renamed = await client.RenameFileAsync("/Manage/Jobs/a.job", "b.job");
            Assert.Equal(uploaded.EntryId, renamed.EntryId);
            Assert.Equal("hello", await DownloadAsync(client, "/Manage/Jobs/b.job"));

            await client.DeleteFileAsync("/Manage/Jobs/b.job");
            await Assert.ThrowsAsync<ZeusApiNotFoundException>(() => client.GetFileInfoAsync("/Manage/Jobs/b.job"));
            // The trailing slash is accepted as the same folder.
            Assert.Empty((await client.GetFileListAsync("/Manage/Jobs/")).Files);
        }

        [Fact]
        public async Task TransferWithProgressUrlAndThumbnail()
        {
            var client = await _server.LoginAsync();
            // Each 'x' is one UTF-8 byte, so the full upload and the full download are each
            // 100,000 bytes, the value the last progress report must reach.
            var text = new string('x', 100_000);
            var sent = new List<long>();
            var first = await client.UploadFileAsync(Content("old"), "/Transfer/big.txt", DateTime.UtcNow, DateTime.UtcNow);
            // Uploading to an existing path replaces the file in place and keeps the entry id of
            // the first upload.
            var replaced = await client.UploadFileAsync(Content(text), "/Transfer/big.txt", DateTime.UtcNow, DateTime.UtcNow, CancellationToken.None, sent.Add);
            Assert.Equal(first.EntryId, replaced.EntryId);
            Assert.Equal(text.Length, sent.Last());

            var received = new List<long>();
            var target = new MemoryStream();
            // This overload takes the token before the target stream, unlike the upload overload.
            await client.DownloadFileAsync("/Transfer/big.txt", CancellationToken.None, target, received.Add);
            Assert.Equal(text, Encoding.UTF8.GetString(target.ToArray()));
            Assert.Equal(text.Length, received.Last());

            // A bare HttpClient carries none of the client's sign-in state, so the returned URL
            // alone must be enough to fetch the file.
            using (var http = new HttpClient())
                Assert.Equal(text, await http.GetStringAsync(client.GetFileDownloadUrl("/Transfer/big.txt")));

            var thumbnail = new MemoryStream();
            await client.GetThumbnailAsync("/Transfer/big.txt", ThumbnailSize.Regular, thumbnail);
            // Only checks that some bytes came back for a text file, not what kind of image they
            // form.
            Assert.True(thumbnail.Length > 0);
        }

        [Fact]
        public async Task RateLimitedUploadIsSentWholeAgain()
        {
            // A server that answers the first upload with a rate limit and the second with an
            // error that ends it, keeping what each one received.
            var received = new List<string>();
            // Port 0 lets the system pick a free port, and app.Urls reports the bound address once
            // StartAsync returns; clearing the log providers keeps server output out of the test
            // run.
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            await using var app = builder.Build();
            app.MapPost("/lantalia/putfile", async (HttpRequest request) =>
            {
                // Reads the whole body on every attempt so the assertion below can compare what
                // each attempt carried.
                received.Add(await new StreamReader(request.Body).ReadToEndAsync());
                // The count picks the answer: the first attempt gets RATE_LIMIT_REACHED, and every
                // later one gets UNKNOWN_SERVER_ERROR, which ends the retries.
                return Results.Json(new { Success = false, ErrorId = received.Count == 1 ? "RATE_LIMIT_REACHED" : "UNKNOWN_SERVER_ERROR", Message = "busy" }, statusCode: 500);
            });
            await app.StartAsync();

            var client = new ZeusClient(app.Urls.First());
            // This server checks no ticket, so any values do as long as the client counts itself
            // signed in; calls without authentication fail before sending, as ErrorPaths shows.
            client.SetAuthentication("ticket", "filespace");
            var content = Content("whole");
            // The error that follows the retry surfaces as ZeusApiNetworkException.
            await Assert.ThrowsAsync<ZeusApiNetworkException>(() => client.UploadFileAsync(content, "/a.txt", DateTime.UtcNow, DateTime.UtcNow));
            // Two identical bodies show that the retry rewinds and resends the whole content, not
            // just the part left unread.
            Assert.Equal(new[] { "whole", "whole" }, received);
            // A disposed MemoryStream reports CanRead as false, so this shows the client leaves
            // the caller's stream open.
            Assert.True(content.CanRead);
        }

        [Fact]
        public async Task CancelledDownloadStops()
        {
            var client = await _server.LoginAsync();
            await client.UploadFileAsync(Content("data"), "/Cancel/a.txt", DateTime.UtcNow, DateTime.UtcNow);
            var target = new MemoryStream();
            // The token is already cancelled before the call; ThrowsAnyAsync also accepts derived
            // types such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.DownloadFileAsync("/Cancel/a.txt", new CancellationToken(true), target));
            // Nothing may be written to the target before the cancellation is noticed.
            Assert.Equal(0, target.Length);
        }

        [Fact]
        public async Task DeletedItemsAreListedAndRestored()
        {
            var client = await _server.LoginAsync();
            await client.UploadFileAsync(Content("file"), "/Trash/a.txt", DateTime.UtcNow, DateTime.UtcNow);
            await client.UploadFileAsync(Content("inner"), "/Trash/Sub/b.txt", DateTime.UtcNow, DateTime.UtcNow);
            await client.DeleteFileAsync("/Trash/a.txt");
            // Deleting Sub also removes b.txt, which is kept inside the folder's deleted entry
            // rather than listed on its own.
            await client.DeleteFileAsync("/Trash/Sub");

            // The listing is not recursive, so it holds only entries deleted directly from /Trash:
            // exactly one folder and one file.
            var deleted = await client.GetDeletedFileListAsync("/Trash", false);
            var folder = deleted.Single(d => d.IsFolder);
            var file = deleted.Single(d => !d.IsFolder);
            Assert.Equal(("Sub", "/Trash/"), (folder.Name, folder.Path));
            Assert.Equal(("a.txt", 4L), (file.Name, file.Size));

            // The EntryId from the deleted list is the key an undelete takes; nothing stands at
            // either path, so overwrite false must still succeed with no conflict.
            var restoredFile = await client.UndeleteFileAsync(file.EntryId, "/Trash/a.txt", false);
            Assert.False(restoredFile.IsConflicted);
            var restoredFolder = await client.UndeleteFolderAsync(folder.EntryId, "/Trash/Sub", false);
            Assert.True(restoredFolder.IsFolder);
            Assert.Equal("file", await DownloadAsync(client, "/Trash/a.txt"));
            Assert.Equal("inner", await DownloadAsync(client, "/Trash/Sub/b.txt"));
            // An empty recursive listing shows that both entries, and anything inside them, have
            // left the deleted list.
            Assert.Empty(await client.GetDeletedFileListAsync("/Trash", true));
        }

        [Fact]
        public async Task Devices()
        {
            var client = await _server.LoginAsync();
            var orgId = (await client.GetMemberAsync()).OrganizationId;
            var added = await client.AddDeviceAsync(new Device { OrganizationId = orgId, Type = DeviceType.GnssReceiver, ShortName = "rover", SerialNumber = "SN-1", Description = "GNSS", Password = "pw" });
            // OrgShortName is filled in from the organization, although the request only set
            // OrganizationId.
            Assert.Equal((DeviceType.GnssReceiver, "rover", StandInFixture.Org), (added.Type, added.ShortName, added.OrgShortName));
            // Sending back the device exactly as fetched must not reset its type.
            Assert.Equal(DeviceType.GnssReceiver, (await client.UpdateDeviceAsync(await client.GetDeviceAsync(added.DeviceId))).Type);

            added.Type = DeviceType.DataCollector;
            added.Description = "Tablet";
            var updated = await client.UpdateDeviceAsync(added);
            Assert.Equal((DeviceType.DataCollector, "Tablet"), (updated.Type, updated.Description));
            // The update never touched the serial number, so it must come back unchanged.
            Assert.Equal("SN-1", (await client.GetDeviceAsync(added.DeviceId)).SerialNumber);
            Assert.Contains(await client.GetDevicesAsync(orgId), d => d.DeviceId == added.DeviceId);
            Assert.Equal(added.DeviceId, Assert.Single(await client.FindDevicesAsync("SN-1")).DeviceId);

            await client.DeleteDeviceAsync(added.DeviceId);
            // Once no device matches, the search throws NotFound rather than returning an empty
            // list.
            await Assert.ThrowsAsync<ZeusApiNotFoundException>(() => client.FindDevicesAsync("SN-1"));
        }

        [Fact]
        public async Task Members()
        {
            var client = await _server.LoginAsync();
            var orgId = (await client.GetMemberAsync()).OrganizationId;
            var added = await client.AddMemberAsync(new Member { OrganizationId = orgId, ShortName = "surveyor", Password = "pw", FirstName = "Sue", LastName = "Veyor", Email = "sue@example.org", Enabled = true });
            // Administrator was never set on the request, so it is expected to default to false.
            Assert.Equal(("Sue", "sue@example.org", false, true), (added.FirstName, added.Email, added.Administrator, added.Enabled));

            added.LastName = "Smith";
            added.Administrator = true;
            var updated = await client.UpdateMemberAsync(added);
            Assert.Equal(("Smith", true), (updated.LastName, updated.Administrator));
            Assert.Equal("Smith", (await client.GetMemberAsync(added.MemberId)).LastName);
            // Two means the seeded admin plus surveyor.
            Assert.Equal(2, (await client.GetMembersAsync(orgId)).Count());
            // SURVEYOR differs from an existing name only in case and must still be refused, so
            // short names are compared case-insensitively.
            await Assert.ThrowsAsync<ZeusApiShortNameException>(() => client.AddMemberAsync(new Member { OrganizationId = orgId, ShortName = "SURVEYOR", Password = "pw" }));

            await client.DeleteMemberAsync(added.MemberId);
            Assert.Single(await client.GetMembersAsync(orgId));
        }

        [Fact]
        public async Task Organizations()
        {
            var client = await _server.LoginAsync();
            var added = await client.AddOrganizationAsync(new Organization { Title = "Dealer Ltd", ShortName = "dealer", AdminEmail = "admin@dealer.example" });
            Assert.Equal(("dealer", "admin@dealer.example"), (added.ShortName, added.AdminEmail));
            Assert.Equal("Dealer Ltd", (await client.GetOrganizationAsync(added.OrgId)).Title);
            // The lookup by short name ignores case.
            Assert.Equal(added.OrgId, (await client.FindOrganizationAsync("DEALER")).OrgId);
            // Each duplicate repeats only one of the title and the short name, so the exception
            // type shows which check fired.
            await Assert.ThrowsAsync<ZeusApiTitleException>(() => client.AddOrganizationAsync(new Organization { Title = "Dealer Ltd", ShortName = "other" }));
            await Assert.ThrowsAsync<ZeusApiShortNameException>(() => client.AddOrganizationAsync(new Organization { Title = "Other", ShortName = "dealer" }));
        }

        [Fact]
        public async Task FilespacesAndGroups()
        {
            var client = await _server.LoginAsync();
            var orgId = (await client.GetMemberAsync()).OrganizationId;
            // The seeded organization is expected to have exactly one group.
            var allUsers = Assert.Single(await client.GetGroupsAsync(orgId));
            Assert.Equal("AllUsers", allUsers.GroupName);
            Assert.Equal("sync", (await client.GetFilespaceAsync(client.FilespaceId)).ShortName);

            var added = await client.AddFilespaceAsync(new Filespace { OrganizationId = orgId, ShortName = "archive", Title = "Archive", Description = "" });
            Assert.Equal(orgId, added.OrganizationId);
            // Read from the fixture's Store directly: a new filespace must grant the AllUsers
            // group Editor access.
            Assert.Contains(_server.Store.Filespace(added.FilespaceId).Acl, a => a == (allUsers.GroupId, "Group", "Editor"));
            // Two means the seeded sync filespace plus archive.
            Assert.Equal(2, (await client.GetFilespacesAsync(orgId)).Count());

            await client.DeleteFilespaceAsync(added.FilespaceId);
            Assert.Single(await client.GetFilespacesAsync(orgId));
        }

        [Fact]
        public async Task Activity()
        {
            var client = await _server.LoginAsync();
            // Starts one second early to allow for clock differences and time rounding.
            var start = DateTime.UtcNow.AddSeconds(-1);
            await client.UploadFileAsync(Content("a"), "/Activity/a.txt", DateTime.UtcNow, DateTime.UtcNow);
            await client.RenameFileAsync("/Activity/a.txt", "b.txt");
            await client.DeleteFileAsync("/Activity/b.txt");

            // Filtering on the folder path keeps only events for entries in /Activity and drops
            // the ones other tests leave in the shared filespace.
            var filespace = (await client.GetFilespaceActivityAsync(FilespaceActivityOrder.FromPastToPresent, start)).Where(a => a.FilePath == "/Activity/").ToList();
            Assert.Equal(new[] { CloudActivityType.Added, CloudActivityType.Renamed, CloudActivityType.Deleted }, filespace.Select(a => a.Activity));
            // The rename event names the file by its new name.
            Assert.Equal(("b.txt", StandInFixture.User), (filespace[1].FileName, filespace[1].Username));
            // The events after the add are the rename and the delete; the order is newest first,
            // so First must be the delete, filespace[2].
            var since = await client.GetFilespaceActivityAsync(FilespaceActivityOrder.FromPresentToPast, null, filespace[0].EventId);
            Assert.Equal(filespace[2].EventId, since.First().EventId);

            var central = (await client.GetActivityAsync(start, DateTime.UtcNow.AddSeconds(1))).Where(a => a.FilePath == "/Activity/");
            // The organization-wide activity over the same window must list the same events in the
            // same order.
            Assert.Equal(filespace.Select(a => (a.Activity, a.FileName)), central.Select(a => (a.Activity, a.FileName)));
        }

        [Fact]
        public async Task RegistrationService()
        {
            var client = await _server.LoginAsync();
            // A serial number that was never registered reports Available.
            Assert.Equal(CentralExtensions.DeviceStatus.Available, (await client.GetDeviceInfoAsync("TAB-1")).Status);
            var registered = await client.RegisterDeviceAsync("TAB-1", "tablet1", "hw", DeviceType.DataCollector);
            Assert.Equal(CentralExtensions.DeviceStatus.Registered, registered.Status);
            var info = await client.GetDeviceInfoAsync("TAB-1");
            Assert.Equal((CentralExtensions.DeviceStatus.Registered, "tablet1"), (info.Status, info.Name));
            // A second serial number that asks for a taken name gets NameInUse as a status, not an
            // exception.
            Assert.Equal(CentralExtensions.DeviceStatus.NameInUse, (await client.RegisterDeviceAsync("TAB-2", "tablet1", "hw", DeviceType.DataCollector)).Status);
            var devices = await client.GetDevicesAsync((await client.GetMemberAsync()).OrganizationId);
            // Registration also creates a device in the organization with the requested type.
            Assert.Equal(DeviceType.DataCollector, devices.Single(d => d.SerialNumber == "TAB-1").Type);

            var version = await client.GetLatestVersionInfo("SurveyPro");
            // Only checks that some version string comes back.
            Assert.False(string.IsNullOrEmpty(version.Version));
        }

        [Fact]
        public async Task WarrantyChecksRefuse()
        {
            var client = await _server.LoginAsync();
            Assert.False(await client.HasValidWarrantyAsync());

            // The SwerveApi client is pointed at the fixture's address with a trailing slash
            // added.
            var swerve = new SwerveApi.Client(_server.Url + "/");
            var info = await swerve.GetWarrantyInfoAsync(SwerveApi.Application.SurveyPro, "TAB-1");
            var verified = await swerve.VerifyWarrantyAsync(SwerveApi.Application.LayoutPro, "TAB-1", "1.0", "code");
            // Only checks that neither answer is Valid, not which status comes back.
            Assert.NotEqual(SwerveApi.WarrantyStatus.Valid, info.Status);
            Assert.NotEqual(SwerveApi.WarrantyStatus.Valid, verified.Status);
        }

        [Fact]
        public async Task ErrorPaths()
        {
            var client = _server.NewClient();
            // A wrong password surfaces as ZeusApiUnauthorizedException, the same type as a
            // missing sign-in below.
            await Assert.ThrowsAsync<ZeusApiUnauthorizedException>(() => client.LoginAsync(StandInFixture.User, "wrong", StandInFixture.Org, ClientType.SyncTablet));

            // A port where nothing listens: the call fails before it would reach a server.
            var notSignedIn = new ZeusClient("http://127.0.0.1:1");
            await Assert.ThrowsAsync<ZeusApiUnauthorizedException>(() => notSignedIn.GetFileListAsync("/"));
            await Assert.ThrowsAsync<ZeusApiUnauthorizedException>(() => notSignedIn.UploadFileAsync(Content("a"), "/a.txt", DateTime.UtcNow, DateTime.UtcNow));

            // The client is replaced by a signed-in one, so the remaining calls reach the server
            // and fail on the path.
            client = await _server.LoginAsync();
            await Assert.ThrowsAsync<ZeusApiNotFoundException>(() => client.GetFileInfoAsync("/missing.txt"));
            // A missing file makes the download throw instead of writing an empty result.
            await Assert.ThrowsAsync<ZeusApiNotFoundException>(() => client.DownloadFileAsync("/missing.txt", new MemoryStream()));
        }
    }
}
