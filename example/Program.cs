// The host's part, and no more: starts the stand-in gateway on 127.0.0.1, creates the driver's
// Platform as the controller loads it, applies its configuration and prints what it reports.
// "dotnet run --project example" runs the platform; a family name runs that family's example.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Enphase.Platform;
using SOLNOTEC.SDK.Platform;
using StandIn.Gateway;
using Action = Crestron.DeviceDrivers.EntityModel.Data.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Example
{
    /// <summary>
    /// Plays the host against a local gateway: Main runs the platform sequence unless a family name
    /// is given, in which case Families.Run takes over. RunPlatform applies a series of settings to
    /// a Platform: no address, a wrong password and a port with nothing listening, then a good
    /// login. It then prints each paired sensor's readings over three polls. Later steps restart
    /// the driver from the controller's kept values, install with short-lived tokens, and try typed
    /// tokens. Every step goes through Apply, which converts the settings, prints errors and pauses
    /// so the driver's background work can report.
    /// </summary>
    public static class Program
    {
        public const string Username = "owner@example.com";
        public const string Password = "sunshine";
        /// <summary>
        /// The gateway and its sign-in service listen on separate ports; GatewayPort + 1 is used
        /// later as a port with nothing listening.
        /// </summary>
        public const int GatewayPort = 18443;
        public const int CloudPort = 18080;

        public static int Main(string[] args)
        {
            var family = args.Length > 0 ? args[0] : "platform";
            if (family == "platform") return RunPlatform();
            // The family name is dropped from the arguments passed on.
            return Families.Run(family, args.Skip(1).ToArray());
        }

        private class HostLog : IComponentLogger
        {
            /// <summary>
            /// Driver messages print with a "driver: " prefix, which sets them apart from the
            /// host's own lines.
            /// </summary>
            public void Log(string message) { Console.WriteLine("driver: " + message); }
        }

        private static int RunPlatform()
        {
            using var gateway = new StandInGateway(Username, Password, GatewayPort, CloudPort);
            gateway.Start();
            Console.WriteLine("stand-in gateway on 127.0.0.1:" + GatewayPort + ", sign-in on 127.0.0.1:" + CloudPort);

            var platform = new Platform(new DriverControllerCreationArgs("Enphase", "example", new HostLog()), new DriverImplementationResources());
            // The first apply fails on the empty address, and each later apply changes one setting
            // at a time.
            var settings = new Dictionary<string, string>
            {
                ["ipaddress"] = "", ["ipport"] = GatewayPort.ToString(),
                ["username"] = Username, ["password"] = "wrong", ["pollingseconds"] = "5",
            };

            Apply(platform, "no address", settings);
            settings["ipaddress"] = "127.0.0.1";
            Apply(platform, "wrong password", settings);
            settings["password"] = Password;
            settings["ipport"] = (GatewayPort + 1).ToString();
            Apply(platform, "a port where nothing answers", settings);
            settings["ipport"] = GatewayPort.ToString();
            Apply(platform, "good login", settings);

            for (var poll = 1; poll <= 3; poll++)
            {
                // The 6 s sleep exceeds the 5 s polling interval, so each pass follows at least
                // one interval.
                Thread.Sleep(6000);
                Console.WriteLine("after " + poll * 6 + " s:");
                foreach (var paired in platform.Paired.Values.OfType<CPLLCSDKPairedSensor>())
                {
                    var sensor = (EnphaseSensor)paired.Sensor;
                    Console.WriteLine("  " + sensor.ID + ": power " + sensor.powerMeter.power + ", energy " + sensor.powerMeter.energy +
                        (sensor.batteryLevel.HasValue ? ", charge " + sensor.batteryLevel + " %" : ""));
                }
            }

            settings["debug"] = "true";
            Apply(platform, "same settings again, with debug output", settings);
            settings["debug"] = "false";
            Apply(platform, "debug output off", settings);
            Console.WriteLine("tokens issued by the sign-in service: " + gateway.TokensIssued);
            // What the host kept, the saved token among it, is what it hands the driver on the next start.
            var kept = platform.ConfigurationController.Values;
            platform.Dispose();
            Console.WriteLine("disposed; starting again with the kept settings");

            platform = new Platform(new DriverControllerCreationArgs("Enphase", "example", new HostLog()), new DriverImplementationResources());
            // The values are turned back into strings for Apply, and a null value stays null.
            Apply(platform, "kept settings", kept.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString()));
            Console.WriteLine("tokens issued by the sign-in service: " + gateway.TokensIssued);
            platform.Dispose();

            // A token that expires within the driver's renewal days is renewed on the next poll.
            gateway.TokenDays = 10;
            Console.WriteLine("a new install while the sign-in service issues tokens for " + gateway.TokenDays + " days");
            platform = new Platform(new DriverControllerCreationArgs("Enphase", "example", new HostLog()), new DriverImplementationResources());
            Apply(platform, "good login", settings);
            // The wait spans one poll interval plus a margin, so a renewal can happen before the
            // count prints.
            Thread.Sleep(6000);
            Console.WriteLine("tokens issued by the sign-in service: " + gateway.TokensIssued + " (this login's token and its renewal)");

            // A typed token instead of the account: one the gateway did not sign, then one it did.
            settings["username"] = settings["password"] = "";
            // This value was not issued by the gateway.
            settings["token"] = "not.a.token";
            Apply(platform, "typed token the gateway refuses", settings);
            settings["token"] = gateway.IssueToken();
            Apply(platform, "typed token", settings);
            platform.Dispose();
            return 0;
        }

        private static void Apply(Platform platform, string what, Dictionary<string, string> settings)
        {
            Console.WriteLine("apply (" + what + ")");
            var values = settings.ToDictionary(pair => pair.Key, pair => (DriverEntityValue?)new DriverEntityValue(pair.Value));
            var result = platform.ConfigurationController.ApplyConfiguration(Action.Apply, string.Empty, values);
            foreach (var error in result.Errors) Console.WriteLine("  error on " + error.Key + ": " + error.Value);
            // The 1.5 s pause after each apply gives the driver time to connect and report before
            // the next step prints.
            Thread.Sleep(1500);
        }
    }
}
