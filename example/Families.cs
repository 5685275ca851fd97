// One short example per family that the platform does not reach: each creates the real classes,
// drives one command and one state change, and prints what the host would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Enphase.Platform;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;
using Action = Crestron.DeviceDrivers.EntityModel.Data.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Example
{
    /// <summary>
    /// Runs one small console example chosen by name. Each example builds the driver's real device
    /// and entity classes and lets the console play the host: it applies a configuration, runs a
    /// command, then changes the device's own state so the resulting property and event updates
    /// print. Watch, Apply and Command do the host's part for any entity, and Paired reuses all
    /// three for the families that pair through a platform. Fireplace, event list, interlock and
    /// restart notice build their entity step by step instead. Fan, camera, files, web and helpers
    /// only print values or callbacks, with no entity, and each example disposes what it opened.
    /// </summary>
    public static class Families
    {
        /// <summary>
        /// Used only to print the choices after an unknown name; the switch in Run decides what
        /// runs, so a name added to one must be added to the other.
        /// </summary>
        public static readonly string[] Names = { "switch", "zone", "shower", "snowmelt", "shade", "fireplace", "eventlist", "interlock", "restart", "types", "fan", "camera", "files", "web", "helpers" };

        /// <summary>
        /// Returns 0 once a known example finishes and 2 for an unknown name, and Main passes that
        /// on as the exit code; args is accepted but no example reads it.
        /// </summary>
        public static int Run(string family, string[] args)
        {
            switch (family)
            {
                // Each paired case passes a test device and a factory; pairDevice hands the
                // factory that same device object, which the factory casts to the type its
                // extension's constructor takes.
                case "switch": Paired(new Relay { ID = "lamp", Name = "Lamp" }, (p, d) => new CPLLCSDKPairedSwitch(p, (SOLNOTECRelayDevice)d)); break;
                case "zone": Paired(new Relay { ID = "hall", Name = "Hall" }, (p, d) => new CPLLCSDKPairedZone(p, (SOLNOTECRelayDevice)d)); break;
                case "shower": Paired(new Shower { ID = "shower", Name = "Shower" }, (p, d) => new CPLLCSDKPairedShower(p, (SOLNOTECShowerDevice)d)); break;
                case "snowmelt": Paired(new SnowMelt { ID = "drive", Name = "Drive" }, (p, d) => new CPLLCSDKPairedSnowMelt(p, (SOLNOTECSnowMeltDevice)d)); break;
                // The cover is the one paired device whose later change goes through moved rather
                // than isOn.
                case "shade": Paired(new Cover { ID = "blind", Name = "Blind", hasStop = true }, (p, d) => new CPLLCSDKPairedShade(p, (SOLNOTECTriStateDevice)d)); break;
                case "fireplace": FirePlace(); break;
                case "eventlist": EventList(); break;
                case "interlock": Interlock(); break;
                case "restart": Restart(); break;
                case "types": Types(); break;
                case "fan": Fan(); break;
                case "camera": Camera(); break;
                case "files": Files(); break;
                case "web": Web(); break;
                case "helpers": Helpers(); break;
                default:
                    Console.WriteLine("unknown example: " + family + "; one of: platform, " + string.Join(", ", Names));
                    return 2;
            }
            return 0;
        }

        // The host's side of an entity: it watches the properties and events, applies the
        // configuration and runs commands.
        private static void Watch(CPLLCSDKDevice entity, params string[] properties)
        {
            // Only the listed property ids print, so Watch(owner) with no ids prints events only;
            // nothing removes these handlers, so they stay attached for the entity's lifetime.
            entity.PropertyChangeTracker.PropertyChanged += (id, value) => { if (properties.Contains(id)) Console.WriteLine("  host sees " + id + " = " + value); };
            entity.EventRaised += id => Console.WriteLine("  host sees event " + id);
        }

        /// <summary>
        /// ApplyConfiguration takes nullable DriverEntityValue entries, so each plain value is
        /// wrapped; a null argument applies an empty set, and each returned error prints as one
        /// line.
        /// </summary>
        private static void Apply(CPLLCSDKDevice entity, Dictionary<string, object> values = null)
        {
            var applied = (values ?? new Dictionary<string, object>()).ToDictionary(pair => pair.Key, pair => (DriverEntityValue?)new DriverEntityValue(pair.Value));
            var result = entity.Configuration.ConfigurationController.ApplyConfiguration(Action.Apply, string.Empty, applied);
            foreach (var error in result.Errors) Console.WriteLine("  error on " + error.Key + ": " + error.Value);
        }

        /// <summary>
        /// A missing command id prints a line instead of throwing. Every command receives its
        /// argument under the key "value", so togglePress and flameSet share one shape.
        /// </summary>
        private static void Command(CPLLCSDKDevice entity, string command, object value)
        {
            Console.WriteLine("host runs " + command + " " + value);
            if (!entity.Commands.TryGetValue(command, out var run)) { Console.WriteLine("  no such command"); return; }
            run.Execute(new Dictionary<string, DriverEntityValue> { ["value"] = new DriverEntityValue(value) });
        }

        private static Platform NewPlatform()
        {
            // The logger argument is null here, where Program passes its HostLog.
            return new Platform(new DriverControllerCreationArgs("Enphase", "example", null), new DriverImplementationResources());
        }

        // Pairs the device with the platform as Platform pairs its sensors, applies the device's
        // page, switches it on from the host, then lets the device change by itself.
        private static void Paired(SOLNOTECBaseDevice device, Func<CPLLCSDKPlatform, SOLNOTECBaseDevice, CPLLCSDKPlatformExtension> create)
        {
            var platform = NewPlatform();
            // extension is assigned inside the factory callback, so it stays null until pairDevice
            // calls that callback; the lines after it rely on that call having happened.
            CPLLCSDKPlatformExtension extension = null;
            platform.pairDevice(device, () => extension = create(platform, device));
            Console.WriteLine("paired " + extension + ", commands after the page is applied:");
            // Both "toggle" and "position" are watched so one helper serves the on/off families
            // and the shade; an id the entity lacks simply never prints.
            Watch(extension, "toggle", "position");
            // The command list is printed only after the apply, because the page is applied first.
            Apply(extension);
            Console.WriteLine("  " + string.Join(", ", extension.Commands.Keys));
            Command(extension, "togglePress", "open");
            Console.WriteLine("the device changes by itself");
            // Setting isOn directly bypasses setOff, so no device line prints for this change, and
            // the host hears of it only through what follows.
            if (device is Cover cover) cover.moved(SOLNOTECMoveState.closing, 40);
            else device.isOn = false;
            // The platform is told of the change through onUpdate, as a client reports a device it
            // polled.
            platform.onUpdate(device);
            platform.Dispose();
        }

        private class Relay : SOLNOTECRelayDevice
        {
            /// <summary>
            /// The test devices set isOn themselves before printing, so their state matches the
            /// command without any real hardware.
            /// </summary>
            public override void setOn() { isOn = true; Console.WriteLine("  device " + Name + " on"); }
            public override void setOff() { isOn = false; Console.WriteLine("  device " + Name + " off"); }
        }

        private class Shower : SOLNOTECShowerDevice
        {
            public override void setOn() { isOn = true; Console.WriteLine("  shower " + Name + " running"); }
            public override void setOff() { isOn = false; Console.WriteLine("  shower " + Name + " stopped"); }
        }

        private class SnowMelt : SOLNOTECSnowMeltDevice
        {
            public override void setOn() { isOn = true; Console.WriteLine("  snow melt " + Name + " heating"); }
            public override void setOff() { isOn = false; Console.WriteLine("  snow melt " + Name + " off"); }
        }

        private class Cover : SOLNOTECCoverDevice
        {
            /// <summary>
            /// Every cover command funnels through moved, so state, position and the printed line
            /// change together. For example, setOpen records opening at 100, setClose records
            /// closing at 0, and setStop keeps the current position.
            /// </summary>
            public void moved(SOLNOTECMoveState now, double at) { state = now; position = at; Console.WriteLine("  cover " + Name + " " + state + " at " + position + " %"); }
            public override void setOpen() { moved(SOLNOTECMoveState.opening, 100); }
            public override void setClose() { moved(SOLNOTECMoveState.closing, 0); }
            public override void setStop() { moved(SOLNOTECMoveState.stopped, position); }
            public override void setPosition(double at) { moved(SOLNOTECMoveState.stopped, at); }
        }

        private class FirePlaceModel : SOLNOTECFirePlaceDevice
        {
            public override void setOn() { isOn = true; Console.WriteLine("  fireplace lit"); }
            public override void setOff() { isOn = false; Console.WriteLine("  fireplace out"); }
            /// <summary>
            /// The new value is stored in the flame range before it prints, so a later read of
            /// flame.value sees it.
            /// </summary>
            public override void setFlame(long value) { flame.value = value; Console.WriteLine("  flame " + value); }
        }

        /// <summary>
        /// Builds the entity in the order shown: attributes with their apply callback, then
        /// properties, then Link. Each apply re-reads the attributes and rebuilds actions and
        /// events.
        /// </summary>
        private static void FirePlace()
        {
            var owner = new CPLLCSDKDevice("Example", "fireplace");
            owner.Settings.isDevice = true;
            // The flame runs from 1 to 5 in steps of 1 and starts at 1; hasSetFlame enables
            // setting it.
            var model = new FirePlaceModel { ID = "fireplace", Name = "Fireplace", hasSetFlame = true, flame = new SOLNOTECRange { min = 1, max = 5, step = 1, value = 1 } };
            // errorNames lists the errors that can occur; the error becomes active only later,
            // when it is added to errors.
            model.errorNames.Add("Low gas");
            var device = new CPLLCSDKDeviceFirePlace(owner, model);
            device.establishAttributes((action, step, values) =>
            {
                // Update comes first so that RetrieveAttributes reads the values just applied.
                owner.Configuration.Update(values);
                device.RetrieveAttributes();
                device.establishActions();
                device.establishEvents();
                return new ConfigurationItemErrors();
            });
            device.establishProperties();
            device.Link();
            Watch(owner, "toggle", "flame");
            Apply(owner);
            Command(owner, "togglePress", "open");
            // The argument is 4L because setFlame takes a long, and 4 lies inside the 1..5 range.
            Command(owner, "flameSet", 4L);
            Console.WriteLine("the fireplace reports an error and goes out");
            // The model is changed directly, and the host sees it only after update() below.
            model.errors.Add("Low gas");
            model.isOn = false;
            device.update();
            device.Dispose();
        }

        private static void EventList()
        {
            var owner = new CPLLCSDKDevice("Example", "scenes");
            // The list has 3 slots; the apply below names slots 1 and 3 and leaves slot 2 blank.
            var list = new CPLLCSDKDeviceEventList(owner, new SOLNOTECBaseDevice { ID = "scenes", Name = "Scenes" }, 3);
            list.onEventRaised = (index, value) => Console.WriteLine("  raised " + index + ": " + value);
            list.establishAttributes((action, step, values) =>
            {
                owner.Configuration.Update(values);
                list.RetrieveAttributes();
                list.establishEvents();
                return new ConfigurationItemErrors();
            });
            list.establishProperties();
            list.Link();
            Watch(owner);
            Apply(owner, new Dictionary<string, object> { ["triggerEvent1"] = "Movie", ["triggerEvent3"] = "Dinner" });
            Console.WriteLine("events defined: " + string.Join(", ", owner.Events.Keys));
            // Slot 2 is triggered although it has no name, so the returned count shows how a blank
            // slot is treated.
            Console.WriteLine("trigger \"1,2,3\": " + list.trigger("1,2,3") + " raised (the driver raises events only while licensed: " + owner.isLicensed + ")");
            list.Dispose();
        }

        private class Modes : SOLNOTECListButtonsDevice
        {
            public override void setPress(string item) { Console.WriteLine("  device switches to " + item); }
        }

        private static void Interlock()
        {
            var owner = new CPLLCSDKDevice("Example", "modes");
            var model = new Modes { ID = "modes", Name = "Modes", items = new List<string> { "Heat", "Cool", "Auto" } };
            // The "mode" argument sits beside the three items and matches the modePress command
            // used below.
            var list = new CPLLCSDKDeviceListInterlock(owner, model, "mode", 3);
            list.establishAttributes((action, step, values) => { owner.Configuration.Update(values); list.establishActions(); return new ConfigurationItemErrors(); });
            list.establishProperties();
            list.Link();
            Apply(owner);
            // The command receives 2, a number rather than an item name; Current is printed
            // afterwards to show which item that selected.
            Command(owner, "modePress", 2);
            Console.WriteLine("current: " + list.Current);
            // setMode takes the item name itself, unlike the numeric command above.
            list.setMode("Auto");
            Console.WriteLine("the device reports Auto; current: " + list.Current);
            list.Dispose();
        }

        private static void Restart()
        {
            var owner = new CPLLCSDKDevice("Example", "notice");
            // The first callback captures sent and increments it once per notice handed on, so the
            // two notify calls can be counted.
            var sent = 0;
            var notice = new CPLLCSDKRestartNotice(owner,
                values => notice_(values, ++sent),
                values => new[] { values[0].ToUpperInvariant(), values[1] });
            // beginExtension and endExtension bracket addAttributes so the title and text join the
            // owner's configuration; the end callback only stores the applied values.
            owner.beginExtension(true);
            // The default is one string in which "|" separates the title from the text, matching
            // the two names given.
            notice.addAttributes(new[] { "Title", "Text" }, "Restart|The gateway restarted", "a notice after a restart");
            owner.endExtension((action, step, values) => { owner.Configuration.Update(values); return new ConfigurationItemErrors(); });
            Apply(owner, new Dictionary<string, object> { ["display"] = true });
            // notify is called twice, and the count printed below shows how many of the two calls
            // were handed on.
            notice.notify();
            notice.notify();
            Console.WriteLine("notices handed on: " + sent);
            notice.Dispose();
        }

        private static bool notice_(string[] values, int count)
        {
            // Prints the notice with its running number and returns true.
            Console.WriteLine("  notice " + count + ": " + string.Join(" / ", values));
            return true;
        }

        private static void Types()
        {
            var owner = new CPLLCSDKDevice("Example", "entry");
            var id = SOLNOTECTypeDefinition.FromType<EntryUserManagementSchedule>(owner);
            // The keys are sorted only so the printed order does not depend on dictionary order.
            Console.WriteLine("schedule type " + id + "; the entity now knows: " + string.Join(", ", owner.TypeReferences.Keys.OrderBy(key => key)));
            // An interval schedule: the second argument is null, and the third holds the start and
            // stop times as text.
            var schedule = new EntryUserManagementSchedule(EntryUserManagementAccessType.interval, null, new EntryUserManagementTimeInterval("08:00", "17:30"));
            Console.WriteLine("schedule " + schedule.AccessType + " " + schedule.TimeInterval.StartTime + "-" + schedule.TimeInterval.StopTime);
            var result = new EntryUserManagementAddUserResult("u-17", EntryUserManagementErrorCode.success);
            Console.WriteLine("add user result " + result.UserId + ": " + result.ErrorCode);
        }

        private static void Fan()
        {
            // The fan is a plain data object, so the assignments below call no hook and reach no
            // entity.
            var fan = new SOLNOTECFanDevice { Name = "Ceiling fan", hasSetSpeed = true, hasDirection = true };
            fan.speed = new SOLNOTECRange { min = 1, max = 6, step = 1, value = 2 };
            fan.isOn = true;
            fan.speed.value = 5;
            fan.isReverse = true;
            Console.WriteLine(fan.Name + ": on " + fan.isOn + ", speed " + fan.speed.value + " of " + fan.speed.min + ".." + fan.speed.max + ", reverse " + fan.isReverse);
        }

        private static void Camera()
        {
            var camera = new SOLNOTECCameraDevice { Name = "Porch" };
            // The first stream sets no id, name or audio encoding while the second sets all three,
            // so the printed hasAudio can be compared between them.
            camera.streams.Add(new SOLNOTECCameraStream { url = "rtsp://127.0.0.1:8554/porch", width = 1920, height = 1080, frameRate = 25 });
            camera.streams.Add(new SOLNOTECCameraStream { id = "sub", name = "Sub", url = "rtsp://127.0.0.1:8554/porch-sub", width = 640, height = 360, frameRate = 15, audioEncoding = "aac" });
            camera.pan.value = 45;
            Console.WriteLine(camera.Name + ": pan " + camera.pan.value + " of " + camera.pan.min + ".." + camera.pan.max + ", zoom " + camera.zoom.value);
            foreach (var stream in camera.streams) Console.WriteLine("  " + stream + ", audio " + stream.hasAudio);
        }

        private static void Files()
        {
            // The process id in the name keeps two runs at once from sharing the folder.
            var folder = Path.Combine(Path.GetTempPath(), "solnotec-example-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            // The watcher reports each change under the folder with its relative path; the flag
            // follows a single file name and reports on or off.
            using (var watcher = new SOLNOTECFileWatcher(folder) { onEvent = change => Console.WriteLine("  watcher: " + change.change + " " + change.relativePath) })
            using (var flag = new SOLNOTECFileFlag(folder, "Pause.flag") { onChanged = on => Console.WriteLine("  flag set: " + on) })
            {
                watcher.Start();
                flag.Start();
                File.WriteAllText(Path.Combine(folder, "notes.txt"), "one");
                SOLNOTECFile.SetFlag(folder, "Pause.flag", true);
                // The one-second pauses give the callbacks time to print before the next change
                // and before isSet is read.
                Thread.Sleep(1000);
                SOLNOTECFile.SetFlag(folder, "Pause.flag", false);
                Thread.Sleep(1000);
                Console.WriteLine("flag now " + flag.isSet);
            }
            using (var hold = new SOLNOTECHold { intervalMs = 100 })
            {
                var repeats = 0;
                // Interlocked keeps the count correct if the repeats run on another thread; at 100
                // ms over 550 ms, about five repeats are expected.
                hold.start(() => Interlocked.Increment(ref repeats));
                Thread.Sleep(550);
                hold.stop();
                Console.WriteLine("button held about half a second: " + repeats + " repeats, held now " + hold.isHeld);
            }
            // The folder is deleted only after both using blocks have disposed the watcher and the
            // flag.
            Directory.Delete(folder, true);
        }

        private static void Web()
        {
            // onRespondBody builds each reply from the request path and body, returning the bytes
            // together with a content type.
            using (var cws = new SOLNOTECHttpCws { onRespondBody = (path, body) => Tuple.Create(System.Text.Encoding.UTF8.GetBytes("got " + path + " " + body), "text/plain") })
            using (var http = new HttpClient())
            {
                cws.Link("http://127.0.0.1:18090/example/");
                // Blocking on .Result is used here because the console program has no
                // synchronization context.
                var answer = http.PostAsync("http://127.0.0.1:18090/example/press", new StringContent("button=1")).Result;
                Console.WriteLine("SOLNOTECHttpCws answered " + (int)answer.StatusCode + ": " + answer.Content.ReadAsStringAsync().Result);
            }

            // The echo server uses the next port, apart from the HTTP example above.
            using (var server = new EchoServer("http://127.0.0.1:18091/"))
            using (var ws = new CPLLCWS())
            {
                var answered = new ManualResetEventSlim();
                // The message is sent from onOpened, so it goes out only once the socket is open;
                // onMessageReceived sets the event the main thread waits on.
                ws.onOpened = () => ws.Send("hello");
                ws.onMessageReceived = text => { Console.WriteLine("CPLLCWS received: " + text); answered.Set(); };
                ws.Link("ws://127.0.0.1:18091/");
                ws.Open();
                // The main thread waits at most 5 s, and false means no echo arrived.
                Console.WriteLine(answered.Wait(5000) ? "CPLLCWS connected " + ws.Connected : "CPLLCWS got no answer");
            }
        }

        // A web-socket server on 127.0.0.1 that echoes every text it receives.
        private sealed class EchoServer : IDisposable
        {
            private readonly System.Net.HttpListener listener = new System.Net.HttpListener();

            public EchoServer(string prefix)
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // A background thread serves, so the constructor returns at once and the thread
                // does not keep the process alive.
                new Thread(serve) { IsBackground = true }.Start();
            }

            private void serve()
            {
                try
                {
                    // Only one connection is accepted: GetContext blocks for the first request,
                    // which is upgraded with no sub-protocol.
                    var socket = listener.GetContext().AcceptWebSocketAsync(null).Result.WebSocket;
                    var buffer = new byte[4096];
                    while (socket.State == WebSocketState.Open)
                    {
                        // Each receive reads up to 4096 bytes, and only the got.Count bytes
                        // received are decoded.
                        var got = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        if (got.MessageType == WebSocketMessageType.Close) break;
                        var text = "echo " + System.Text.Encoding.UTF8.GetString(buffer, 0, got.Count);
                        socket.SendAsync(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    }
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Closing the listener makes a pending GetContext throw, and the empty catch in serve
            /// absorbs the exception.
            /// </summary>
            public void Dispose() { listener.Close(); }
        }

        private static void Helpers()
        {
            Console.WriteLine("MD5 of \"abc\": " + CPLLCMD5.computeHex("abc"));
            var reading = SOLNOTECJson.parse("{\"production\":[{\"wNow\":\"2100.5\",\"active\":true}]}");
            // The array element is selected by the text "0", passed as one more key after
            // "production".
            Console.WriteLine("JSON wNow " + SOLNOTECJson.number(SOLNOTECJson.get(reading, "production", "0", "wNow")) + ", active " + SOLNOTECJson.flag(SOLNOTECJson.get(reading, "production", "0", "active")));
            // The logger keeps its flag and files below the working folder: a fresh one here.
            var folder = Directory.CreateTempSubdirectory("solnotec-logger-").FullName;
            // The working folder moves into the fresh temp folder before logging starts, so the
            // logs folder is created there.
            Directory.SetCurrentDirectory(folder);
            SOLNOTECLogger.setFileLogging(true);
            var logger = new SOLNOTECLogger { displayMessage = text => Console.WriteLine("  logger: " + text) };
            logger.Start();
            logger.Log("first line");
            // The pause lets the logger handle the line before Stop.
            Thread.Sleep(300);
            logger.Stop();
            foreach (var file in Directory.GetFiles(Path.Combine(folder, "logs"))) Console.WriteLine("log file " + Path.GetFileName(file) + ": " + File.ReadAllText(file).Trim());
            // The working folder moves out before the delete, since the folder in use cannot be
            // removed on every system.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }
    }
}
