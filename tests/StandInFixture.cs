/*
 * Starts the web app from StandIn.Build with the fixture's organisation and credentials, blocks
 * until it listens and keeps its bound URL; tests then take clients aimed at it, logged in or not,
 * and read its Store from the app's services.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using ZeusApi;

namespace Tests
{
    /// <summary>The stand-in servers, started in-process on a free loopback port for one test class.</summary>
    public class StandInFixture : IDisposable
    {
        public const string Org = "acme", User = "admin", Password = "secret";

        public WebApplication App { get; }
        public string Url { get; }
        public Store Store => App.Services.GetRequiredService<Store>();

        public StandInFixture()
        {
            App = StandIn.Build(new[] { "--urls", "http://127.0.0.1:0", "--org", Org, "--user", User, "--password", Password, "--Logging:LogLevel:Default", "Warning" });
            App.StartAsync().GetAwaiter().GetResult();
            // Read after StartAsync, so the URL carries the port actually bound in place of 0.
            Url = App.Urls.First();
        }

        /// <summary>
        /// Both the base URL and CentralUrl point at this one server.
        /// </summary>
        public ZeusClient NewClient() => new ZeusClient(Url) { CentralUrl = Url };

        public async Task<ZeusClient> LoginAsync()
        {
            var client = NewClient();
            await client.LoginAsync(User, Password, Org, ClientType.SyncTablet);
            return client;
        }

        public void Dispose() => App.StopAsync().GetAwaiter().GetResult();
    }
}
