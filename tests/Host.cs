// The host's side in the tests: loads the driver's Platform as the controller does, applies its
// configuration and keeps what the driver logs, so that a test can wait for it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Enphase.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Action = Crestron.DeviceDrivers.EntityModel.Data.DataDrivenConfigurationController.ApplyConfigurationAction;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Passed as the IComponentLogger of the Platform it creates, so everything the driver logs
    /// arrives in Log and is kept for the tests to count.
    /// </summary>
    public sealed class Host : IDisposable, IComponentLogger
    {
        public const string Username = "owner@example.com";
        public const string Password = "sunshine";
        public const int GatewayPort = 18443;
        public const int CloudPort = 18080;

        /// <summary>
        /// A concurrent queue, because the driver logs from its own threads while a test counts.
        /// </summary>
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public Platform Platform { get; }

        /// <summary>
        /// Defaults matching the gateway fixture's account and port; tests change single entries
        /// and then call Apply again.
        /// </summary>
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>
        {
            ["ipaddress"] = "127.0.0.1", ["ipport"] = GatewayPort.ToString(),
            ["username"] = Username, ["password"] = Password, ["pollingseconds"] = "5",
        };

        public Host()
        {
            Platform = new Platform(new DriverControllerCreationArgs("Enphase", "test", this), new DriverImplementationResources());
        }

        public void Log(string message) { lines.Enqueue(message); }

        public ConfigurationItemErrors Apply(IDictionary<string, string> settings = null)
        {
            // Every setting goes in as a string; with no argument, the Settings property is
            // applied.
            var values = (settings ?? Settings).ToDictionary(pair => pair.Key, pair => (DriverEntityValue?)new DriverEntityValue(pair.Value));
            return Platform.ConfigurationController.ApplyConfiguration(Action.Apply, string.Empty, values);
        }

        /// <summary>
        /// Matches the text anywhere in a line, so a shorter text also counts lines that only
        /// contain it.
        /// </summary>
        public int Count(string text) { return lines.Count(line => line.Contains(text)); }

        /// <summary>
        /// Waits until the driver has logged the text the given number of times.
        /// </summary>
        public bool Saw(string text, int times = 1, int milliseconds = 15000)
        {
            // Checks every 50 ms and returns false once the time is up instead of throwing, so the
            // caller's assertion reports the failure.
            var clock = Stopwatch.StartNew();
            while (Count(text) < times)
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public Dictionary<string, EnphaseSensor> Sensors()
        {
            // Only paired sensors are returned, keyed by ID; ToDictionary throws if two share an
            // ID.
            return Platform.Paired.Values.OfType<CPLLCSDKPairedSensor>().Select(paired => (EnphaseSensor)paired.Sensor).ToDictionary(sensor => sensor.ID);
        }

        public void Dispose() { Platform.Dispose(); }
    }
}
