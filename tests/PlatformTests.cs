// The platform's jobs against the stand-in gateway: link and pair, poll, report bad settings,
// keep and renew the token, take a typed token, and relink only when the settings change.
using System;
using System.Linq;
using System.Threading;
using StandIn.Gateway;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shared through IClassFixture: one gateway is started for the class and used by all of its
    /// tests, so its counters and settings carry over from test to test.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        public StandInGateway Gateway { get; } = new StandInGateway(Host.Username, Host.Password, Host.GatewayPort, Host.CloudPort);

        public GatewayFixture() { Gateway.Start(); }

        public void Dispose() { Gateway.Dispose(); }
    }

    public class PlatformTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// The log line that ends a successful link with all seven sensors.
        /// </summary>
        private const string Linked = "link ended, 7 devices";
        private readonly StandInGateway gateway;

        public PlatformTests(GatewayFixture fixture)
        {
            gateway = fixture.Gateway;
            // Reset for each test, because the renewal test lowers it to 10 on the shared gateway.
            gateway.TokenDays = 365;
        }

        [Fact]
        public void LinksPairsTheSensorsAndPollsNewReadingsUntilUnloaded()
        {
            // Not in a using block, because the host is disposed partway through the test.
            var host = new Host();
            Assert.Empty(host.Apply().Errors);
            Assert.True(host.Saw(Linked));

            var sensors = host.Sensors();
            Assert.Equal(new[] { "battery_482201012345", "battery_482201012346", "battery_total", "grid_export", "grid_import", "house_use", "production" }, sensors.Keys.OrderBy(id => id));
            // What the house uses beyond production is what the grid gives, or the other way round.
            double Power(string id) => sensors[id].powerMeter.power;
            Assert.Equal(Power("production") - Power("house_use"), Power("grid_export") - Power("grid_import"));
            // At most one of export and import is non-zero.
            Assert.True(Power("grid_export") == 0 || Power("grid_import") == 0);
            var units = new[] { sensors["battery_482201012345"].batteryLevel.Value, sensors["battery_482201012346"].batteryLevel.Value };
            // The total is the mean of the two units, so levels of 80 and 60 would give 70.
            Assert.Equal(units.Average(), sensors["battery_total"].batteryLevel.Value);

            var produced = Power("production");
            var energy = sensors["production"].powerMeter.energy;
            // 12 seconds covers two polls at the five-second setting, and the energy total must
            // also have grown.
            Assert.True(SpinWait.SpinUntil(() => Power("production") != produced, 12000), "no new reading on the next poll");
            Assert.True(sensors["production"].powerMeter.energy > energy);

            // Unloaded by the host, the driver polls no more.
            host.Dispose();
            produced = Power("production");
            // Longer than one polling period, so a poll that was still running would have changed
            // the reading.
            Thread.Sleep(6000);
            Assert.Equal(produced, Power("production"));
        }

        [Fact]
        public void BadSettingsAreReportedAndLinkNothingUntilMended()
        {
            using var host = new Host();
            host.Settings["ipaddress"] = "";
            host.Apply();
            Assert.True(host.Saw("No Enphase gateway answers at ''"));

            // A pasted address with scheme and slash is accepted, so the next failure comes from
            // the account's password.
            host.Settings["ipaddress"] = "http://127.0.0.1/";
            host.Settings["password"] = "wrong";
            host.Apply();
            Assert.True(host.Saw("Enlighten refused the email address and password"));

            host.Settings["password"] = Host.Password;
            // A port where nothing answers: the link begins and ends with no devices, and only
            // this attempt counts as begun.
            host.Settings["ipport"] = (Host.GatewayPort + 1).ToString();
            host.Apply();
            Assert.True(host.Saw("No Enphase gateway answers at '127.0.0.1'"));
            Assert.True(host.Saw("link ended, 0 devices"));
            Assert.Equal(1, host.Count("link begun"));

            // Something answers there, but no gateway: the address field shows the error.
            host.Settings["ipport"] = Host.CloudPort.ToString();
            // Only the address field is reported, and no new link begins.
            Assert.Equal(new[] { "ipaddress" }, host.Apply().Errors.Keys);
            Assert.Equal(1, host.Count("link begun"));
            Assert.Empty(host.Sensors());

            // Mended settings clear the error and link.
            host.Settings["ipport"] = Host.GatewayPort.ToString();
            Assert.Empty(host.Apply().Errors);
            Assert.True(host.Saw(Linked));
        }

        [Fact]
        public void TheSavedTokenIsUsedOnTheNextStart()
        {
            // The counter is shared by every test on the gateway, so only the change from this
            // value is checked.
            var issued = gateway.TokensIssued;
            System.Collections.Generic.Dictionary<string, string> kept;
            using (var host = new Host())
            {
                host.Apply();
                Assert.True(host.Saw(Linked));
                // Every stored value is kept as a string, including what the driver saved while
                // linking.
                kept = host.Platform.ConfigurationController.Values.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString());
            }
            Assert.Equal(issued + 1, gateway.TokensIssued);

            using (var host = new Host())
            {
                host.Apply(kept);
                Assert.True(host.Saw(Linked));
            }
            // The second start links with the kept values and no new token is issued.
            Assert.Equal(issued + 1, gateway.TokensIssued);

            // The token is kept for its account and address: another account signs in itself.
            using (var host = new Host())
            {
                // With another account in the kept values, the saved token is not used: sign-in
                // runs and is refused.
                kept["username"] = "neighbour@example.com";
                host.Apply(kept);
                Assert.True(host.Saw("Enlighten refused the email address and password"));
                Assert.Equal(0, host.Count("link begun"));
            }
        }

        [Fact]
        public void ATokenNearItsExpiryIsRenewedOnThePoll()
        {
            // With a ten-day token, two tokens are expected: one when linking and one renewal on a
            // poll.
            gateway.TokenDays = 10;
            var issued = gateway.TokensIssued;
            using var host = new Host();
            host.Apply();
            Assert.True(host.Saw(Linked));
            Assert.True(SpinWait.SpinUntil(() => gateway.TokensIssued == issued + 2, 12000), "the token was not renewed");
            // The renewed token is as short-lived, but a renewal is tried once an hour at most.
            Thread.Sleep(6000);
            // After six more seconds there is still no third token.
            Assert.Equal(issued + 2, gateway.TokensIssued);
        }

        [Fact]
        public void ATypedTokenIsCheckedByTheGateway()
        {
            using var host = new Host();
            // Username and password are emptied, so only the typed token is used.
            host.Settings["username"] = host.Settings["password"] = "";
            host.Settings["token"] = "not.a.token";
            host.Apply();
            Assert.True(host.Saw("The gateway refused the token"));
            Assert.Equal(0, host.Count("link begun"));

            host.Settings["token"] = gateway.IssueToken();
            var issued = gateway.TokensIssued;
            host.Apply();
            Assert.True(host.Saw(Linked));
            // A valid typed token links without the gateway issuing any token.
            Assert.Equal(issued, gateway.TokensIssued);
        }

        [Fact]
        public void OnlyChangedSettingsRelink()
        {
            using var host = new Host();
            host.Apply();
            Assert.True(host.Saw(Linked));

            host.Settings["debug"] = "true";
            host.Apply();
            // Waits 1.5 seconds so that a relink, had one started, would have been logged.
            Thread.Sleep(1500);
            Assert.Equal(1, host.Count("link begun"));

            host.Settings["pollingseconds"] = "6";
            host.Apply();
            // Changing the polling period relinks, so the linked line appears a second time.
            Assert.True(host.Saw(Linked, 2));
        }
    }
}
