/*
 * Tests, without a network, how ZeusClient.EnsureApiSuccess turns an HTTP status and an
 * ApiResponse error id into a typed exception, and how FileSynchronizerCache maps local paths to
 * cloud paths and keeps entries by local path. The assembly attribute makes xUnit run test
 * collections one at a time across the whole assembly, the server-backed tests included.
 */
using System;
using System.IO;
using System.Net;
using MelraTo.Synchronizer;
using Xunit;
using ZeusApi;
using ZeusApi.LANTALIA;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class EnsureApiSuccessTests
    {
        /// <summary>
        /// Every case passes status 500, so ErrorId alone picks the type; UNKNOWN_SERVER_ERROR
        /// shows that an id with no type of its own lands on ZeusApiNetworkException.
        /// </summary>
        [Theory]
        [InlineData("NOT_AUTHENTICATED", typeof(ZeusApiUnauthorizedException))]
        [InlineData("MALFORMED_PATH", typeof(ZeusApiParameterException))]
        [InlineData("INVALID_MAIL_ADDRESS", typeof(ZeusApiEmailException))]
        [InlineData("ORGANIZATION_WITH_THIS_TITLE_ALREADY_EXIST", typeof(ZeusApiTitleException))]
        [InlineData("MEMBER_WITH_THIS_SHORTNAME_IN_THIS_ORGANIZATION_ALREADY_EXISTS", typeof(ZeusApiShortNameException))]
        [InlineData("FILE_DOES_NOT_EXIST", typeof(ZeusApiNotFoundException))]
        [InlineData("ACCOUNT_IS_DISABLED", typeof(ZeusApiAccountDisabledException))]
        [InlineData("RATE_LIMIT_REACHED", typeof(ZeusApiRateLimitException))]
        [InlineData("UNKNOWN_SERVER_ERROR", typeof(ZeusApiNetworkException))]
        public void ErrorIdsMapToTypedExceptions(string errorId, Type expected)
        {
            var response = new ApiResponse { ErrorId = errorId, Message = "message" };
            // Record.Exception gives the thrown exception or null, and Assert.IsType then demands
            // that exact type, so a subclass or no throw at all fails.
            var ex = Record.Exception(() => new ZeusClient().EnsureApiSuccess(HttpStatusCode.InternalServerError, response, "dir"));
            Assert.IsType(expected, ex);
        }

        [Fact]
        public void OkPassesAndOtherFailuresBecomeNetworkErrors()
        {
            var client = new ZeusClient();
            // A 200 status with a null body must return without throwing.
            client.EnsureApiSuccess(HttpStatusCode.OK, null, "dir");

            // A failing status with no body yields the message UNKNOWN; an unrecognised id yields
            // the id itself as message, not the response Message.
            Assert.Equal("UNKNOWN", Assert.IsType<ZeusApiNetworkException>(Record.Exception(() => client.EnsureApiSuccess(HttpStatusCode.BadGateway, null, "dir"))).Message);
            var unknown = new ApiResponse { ErrorId = "SOMETHING_NEW", Message = "message" };
            Assert.Equal("SOMETHING_NEW", Assert.IsType<ZeusApiNetworkException>(Record.Exception(() => client.EnsureApiSuccess(HttpStatusCode.BadRequest, unknown, "dir"))).Message);
        }
    }

    public class FileSynchronizerCacheTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own temp folder and cache,
        /// removed again by Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cachetest-" + Guid.NewGuid().ToString("N"));
        private readonly FileSynchronizerCache _cache = new FileSynchronizerCache();
        private readonly string _root;

        public FileSynchronizerCacheTests()
        {
            _root = Path.Combine(_dir, "Sync");
            Assert.True(_cache.Initialize(Path.Combine(_dir, "cache")));
            // The local root is set with a trailing separator and the cloud root without a
            // trailing slash; the first test shows both are normalised when set.
            _cache.LocalSyncRootPath = _root + Path.DirectorySeparatorChar;
            _cache.CloudSyncRootPath = "/Devices/Tab/Jobs";
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private string Local(params string[] parts) => Path.Combine(_root, Path.Combine(parts));

        [Fact]
        public void LocalPathsMapUnderTheCloudRoot()
        {
            Assert.Equal(_root, _cache.LocalSyncRootPath);
            Assert.Equal("/Devices/Tab/Jobs/", _cache.CloudSyncRootPath);
            // Worked case: root plus a and b.txt becomes /Devices/Tab/Jobs/a/b.txt with forward
            // slashes on every platform, while the reverse mapping gives a path relative to the
            // local root with the trailing slash dropped.
            Assert.Equal("/Devices/Tab/Jobs/a/b.txt", _cache.CloudPathFromLocalPath(Local("a", "b.txt")));
            Assert.Equal("/Devices/Tab/Jobs/", _cache.CloudPathFromLocalPath(_root));
            Assert.Equal(Path.Combine("a", "b"), _cache.LocalPathFromCloudPath("/Devices/Tab/Jobs/a/b/"));
        }

        [Fact]
        public void KeysIgnoreCaseAndRemovingAFolderRemovesWhatIsBelowIt()
        {
            _cache.Add(Local("Docs", "a.txt"), new CloudFile { EntryId = "1", Modified = DateTime.UtcNow });
            _cache.Add(Local("Docs", "Sub", "b.txt"), new CloudFile { EntryId = "2" });
            _cache.Add(Local("DocsOld", "c.txt"), new CloudFile { EntryId = "3" });

            // An upper-case lookup still finds Docs/a.txt, so keys compare without case.
            Assert.True(_cache.Get(Local("DOCS", "A.TXT"), out var cached));
            Assert.Equal("1", cached.EntryId);

            // Removing docs drops both entries under Docs but keeps DocsOld/c.txt, so the folder
            // match stops at a separator, not at any shared prefix.
            _cache.Remove(Local("docs"));
            Assert.False(_cache.Get(Local("Docs", "a.txt"), out _));
            Assert.False(_cache.Get(Local("Docs", "Sub", "b.txt"), out _));
            Assert.True(_cache.Get(Local("DocsOld", "c.txt"), out _));
        }

        [Fact]
        public void ChangingTheRootClearsTheCache()
        {
            _cache.Add(Local("a.txt"), new CloudFile { EntryId = "1" });
            // Setting the same local root again, now without the separator, keeps the entries;
            // only a real change, here of the cloud root, empties the cache.
            _cache.LocalSyncRootPath = _root;
            Assert.True(_cache.Get(Local("a.txt"), out _));

            _cache.CloudSyncRootPath = "/Other";
            Assert.False(_cache.Get(Local("a.txt"), out _));
        }
    }
}
