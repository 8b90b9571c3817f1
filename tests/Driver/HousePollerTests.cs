/*
 * Runs a HousePoller against a local house Web API served from the house.json fixture and checks
 * what it records. With an accepted token, the state store fills with rooms, lights, sensors and
 * thermostats; with a refused token or no answer, the login and reachability failures are
 * recorded. Each test writes the token file at the reader's default path before starting the
 * poller, and stops the poller in a finally block so its background work ends even when an assert
 * fails.
 */
using System;
using System.IO;
using System.Linq;
using CrestronHome;
using Pyng.Library;
using Pyng.Library.Token;
using Pyng.Library.Transport;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.State;
using Sellevan.Selvilin.Dashboard.House;
using Xunit;

namespace Dashboard.Tests.Driver
{
    /// <summary>
    /// Shared with the driver and licence tests so that xUnit does not run them side by side while
    /// they share this token file path.
    /// </summary>
    [Collection("Processor")]
    public class HousePollerTests
    {
        private static HousePoller Poll(string baseAddress, HouseStateStore store, Action<string> after)
        {
            // Each Web API call is bounded by a five-second timeout.
            PyngClient client = new PyngClient(new HttpClientPyngTransport(baseAddress, TimeSpan.FromSeconds(5)));
            // The callback receives a string for each finished poll group; the tests count the
            // calls or pass null.
            HousePoller poller = new HousePoller(null, client, store, after);
            poller.Start();
            return poller;
        }

        [Fact]
        public void PollsTheWebApiIntoTheHouseState()
        {
            // The file and the API hold the same token, so the login is expected to succeed.
            HouseWebApi.WriteTokenFile(SystemConfigTokenReader.DefaultPath, "good-token");
            using (HouseWebApi api = new HouseWebApi("poller-test", Path.Combine(AppContext.BaseDirectory, "house.json"), "good-token"))
            {
                HouseStateStore store = new HouseStateStore(() => DateTime.UtcNow);
                int groups = 0;
                HousePoller poller = Poll(api.BaseAddress, store, g => groups++);
                try
                {
                    // Waits for at least three group callbacks, which are expected to cover the
                    // slow, fast and medium groups before the snapshot is read.
                    Wait.For(() => groups >= 3, "the slow, fast and medium groups");
                    HouseSnapshot house = store.GetSnapshot();
                    // Rooms keep the fixture's order, Kitchen then Hall, and the fixture's single
                    // door sensor reads closed.
                    Assert.Equal(new[] { "Kitchen", "Hall" }, house.Rooms.Select(r => r.Name));
                    Assert.Equal(3, house.Lights.Count);
                    Assert.Equal(false, Assert.Single(house.DoorSensors).Open);
                    Assert.Single(house.Thermostats);
                    Assert.True(poller.TokenFound);
                    Assert.True(poller.LoginOk);
                    Assert.True(store.GetApiState().Reachable);
                }
                finally { poller.Stop(TimeSpan.FromSeconds(2)); }
            }
        }

        [Fact]
        public void RefusedTokenAndUnreachableApiAreRecorded()
        {
            // The file holds a token the API does not accept.
            HouseWebApi.WriteTokenFile(SystemConfigTokenReader.DefaultPath, "stale-token");
            using (HouseWebApi api = new HouseWebApi("poller-refused", Path.Combine(AppContext.BaseDirectory, "house.json"), "good-token"))
            {
                HouseStateStore store = new HouseStateStore(() => DateTime.UtcNow);
                HousePoller refused = Poll(api.BaseAddress, store, null);
                try
                {
                    // LoginOk stays null until the first login is judged, so the wait is on
                    // HasValue.
                    Wait.For(() => refused.LoginOk.HasValue, "the login to be judged");
                    Assert.False(refused.LoginOk);
                    // A refused token also leaves the API counted as unreachable, with
                    // TokenRejected in the error text.
                    Assert.False(refused.ApiReachable);
                    Assert.Contains("TokenRejected", refused.ApiError);
                }
                finally { refused.Stop(TimeSpan.FromSeconds(2)); }
            }

            HouseStateStore nowhere = new HouseStateStore(() => DateTime.UtcNow);
            // No listener is expected at this address, so the failure is recorded as a transport
            // error both on the poller and in the store's API state.
            HousePoller unreachable = Poll("http://127.0.0.1:9/cws/none/", nowhere, null);
            try
            {
                Wait.For(() => unreachable.ApiReachable.HasValue, "the first poll");
                Assert.False(unreachable.ApiReachable);
                Assert.StartsWith("Transport", unreachable.ApiError);
                Assert.False(nowhere.GetApiState().Reachable);
            }
            finally { unreachable.Stop(TimeSpan.FromSeconds(2)); }
        }
    }
}
