/*
 * Starts the StandInServer web app once for the StandIn test collection on a loopback port that
 * the OS chooses, and shares its request log and base URL with every test class in that
 * collection. xUnit calls InitializeAsync before the first test and DisposeAsync after the last
 * one. BaseUrl is only known after StartAsync, because port 0 is resolved at that point.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using StandIn;
using Xunit;

namespace GardaVia.Tests
{
    /// <summary>
    /// The stand-in servers, started once in-process on 127.0.0.1 for the tests that talk to them.
    /// </summary>
    public class StandInFixture : IAsyncLifetime
    {
        public WebApplication App { get; private set; }
        /// <summary>
        /// The log is created before Build and passed into it, so it already exists when the first
        /// request arrives.
        /// </summary>
        public StandInLog Log { get; } = new StandInLog();
        public string BaseUrl { get; private set; }

        public async Task InitializeAsync()
        {
            App = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--smtp", "0" }, Log);
            await App.StartAsync();
            // Reads the address that was actually bound, strips any trailing slash and adds
            // exactly one, so that relative paths can be appended.
            BaseUrl = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";
        }

        public async Task DisposeAsync()
        {
            await App.StopAsync();
        }

        /// <summary>
        /// Probes straight away and then every 50 ms until the probe returns non-null or the time
        /// runs out. A final probe is made after that, and its result, possibly null, is returned.
        /// </summary>
        public static async Task<T> WaitFor<T>(Func<T> probe, int seconds = 10) where T : class
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(50))
            {
                var found = probe();
                if (found != null)
                {
                    return found;
                }
            }

            return probe();
        }
    }

    /// <summary>
    /// Ties the fixture to the name used by [Collection("StandIn")], so those test classes share
    /// one server and do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
