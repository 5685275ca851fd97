// The device families as the example creates them: paired with the platform or owned by an entity,
// a host command reaches the model device and the device's own change reaches the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Enphase.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Action = Crestron.DeviceDrivers.EntityModel.Data.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Each test double appends the name of every model call it receives here, so one assertion
        /// shows which device methods the host's commands reached and in what order; xUnit builds a
        /// new instance for every test, so the list starts empty each time.
        /// </summary>
        private readonly List<string> calls = new List<string>();
        /// <summary>
        /// Filled by Watch with "id=value" for each property change and "event id" for each raised
        /// event; the tests read the last entry with a given prefix to get the latest value the
        /// host was told.
        /// </summary>
        private readonly List<string> seen = new List<string>();

        /// <summary>
        /// Must run after the entity exists and before its first command, or the changes that
        /// command causes are not recorded.
        /// </summary>
        private void Watch(CPLLCSDKDevice entity)
        {
            entity.PropertyChangeTracker.PropertyChanged += (id, value) => seen.Add(id + "=" + value);
            entity.EventRaised += id => seen.Add("event " + id);
        }

        private static void Apply(CPLLCSDKDevice entity, Dictionary<string, object> values = null)
        {
            // Wraps each plain value in a nullable DriverEntityValue, the form ApplyConfiguration
            // takes; a null map applies an empty configuration, which must still yield no errors.
            var applied = (values ?? new Dictionary<string, object>()).ToDictionary(pair => pair.Key, pair => (DriverEntityValue?)new DriverEntityValue(pair.Value));
            // Fails the test at once if the configuration is refused, so later assertions never
            // run against an unconfigured entity.
            Assert.Empty(entity.Configuration.ConfigurationController.ApplyConfiguration(Action.Apply, string.Empty, applied).Errors);
        }

        private static void Run(CPLLCSDKDevice entity, string command, object value)
        {
            // Every command gets its single argument under the key "value", whether it is a
            // string, a number or null.
            entity.Commands[command].Execute(new Dictionary<string, DriverEntityValue> { ["value"] = new DriverEntityValue(value) });
        }

        private static Platform NewPlatform()
        {
            // Unlike Host, no logger is passed, so these tests neither see nor wait for anything
            // the platform logs.
            return new Platform(new DriverControllerCreationArgs("Enphase", "test", null), new DriverImplementationResources());
        }

        /// <summary>
        /// The double sets isOn itself, as a real device would, so the host sees the new state on
        /// its next update; calls must be assigned before any command, or Add on a null list
        /// throws.
        /// </summary>
        private class Relay : SOLNOTECRelayDevice
        {
            public List<string> calls;
            public override void setOn() { isOn = true; calls.Add("on"); }
            public override void setOff() { isOn = false; calls.Add("off"); }
        }

        private class Shower : SOLNOTECShowerDevice
        {
            public List<string> calls;
            public override void setOn() { isOn = true; calls.Add("on"); }
            public override void setOff() { isOn = false; calls.Add("off"); }
        }

        private class SnowMelt : SOLNOTECSnowMeltDevice
        {
            public List<string> calls;
            public override void setOn() { isOn = true; calls.Add("on"); }
            public override void setOff() { isOn = false; calls.Add("off"); }
        }

        private class Cover : SOLNOTECCoverDevice
        {
            public List<string> calls;
            /// <summary>
            /// Public so a test can also play a movement the cover made by itself, with state and
            /// position changed together.
            /// </summary>
            public void moved(SOLNOTECMoveState now, double at) { state = now; position = at; }
            public override void setOpen() { calls.Add("open"); moved(SOLNOTECMoveState.opening, 100); }
            public override void setClose() { calls.Add("close"); moved(SOLNOTECMoveState.closing, 0); }
            /// <summary>
            /// Stopping keeps the current position and changes only the state.
            /// </summary>
            public override void setStop() { calls.Add("stop"); moved(SOLNOTECMoveState.stopped, position); }
            public override void setPosition(double at) { calls.Add("position " + at); moved(SOLNOTECMoveState.stopped, at); }
        }

        /// <summary>
        /// Each family is a paired extension over a relay-like double; the same steps then check a
        /// host command, a change made on the device side and an unrecognised toggle value.
        /// </summary>
        [Theory]
        [InlineData("switch")]
        [InlineData("zone")]
        [InlineData("shower")]
        [InlineData("snowmelt")]
        public void APairedRelayFollowsTheHostAndTheDevice(string family)
        {
            using var platform = NewPlatform();
            SOLNOTECBaseDevice device;
            Func<CPLLCSDKPlatformExtension> create;
            // Only the double and a factory for its extension are chosen here; the factory is not
            // called yet, because the platform calls it inside pairDevice.
            switch (family)
            {
                case "switch": { var d = new Relay { ID = "lamp", Name = "Lamp", calls = calls }; device = d; create = () => new CPLLCSDKPairedSwitch(platform, d); break; }
                case "zone": { var d = new Relay { ID = "hall", Name = "Hall", calls = calls }; device = d; create = () => new CPLLCSDKPairedZone(platform, d); break; }
                case "shower": { var d = new Shower { ID = "shower", Name = "Shower", calls = calls }; device = d; create = () => new CPLLCSDKPairedShower(platform, d); break; }
                default: { var d = new SnowMelt { ID = "drive", Name = "Drive", calls = calls }; device = d; create = () => new CPLLCSDKPairedSnowMelt(platform, d); break; }
            }
            CPLLCSDKPlatformExtension extension = null;
            // pairDevice runs the factory, which stores the extension in the captured local; Watch
            // depends on that having happened, since extension is otherwise still null.
            platform.pairDevice(device, () => extension = create());
            Watch(extension);
            Apply(extension);

            // The toggle value "open" switches the relay on: exactly one "on" call, and the toggle
            // property is reported as True.
            Run(extension, "togglePress", "open");
            Assert.Equal(new[] { "on" }, calls);
            Assert.Equal("toggle=True", seen.Last(s => s.StartsWith("toggle=")));

            // A change made by the device itself: the model is switched off directly and the
            // platform is told through onUpdate, which must report toggle=False with no call to
            // setOff.
            device.isOn = false;
            platform.onUpdate(device);
            Assert.Equal("toggle=False", seen.Last(s => s.StartsWith("toggle=")));

            // An unrecognised toggle value reaches neither setOn nor setOff, so the call list
            // still holds only the first "on".
            Run(extension, "togglePress", "nothing");
            Assert.Equal(new[] { "on" }, calls);
        }

        [Fact]
        public void APairedShadeMovesAndReportsItsPosition()
        {
            using var platform = NewPlatform();
            // hasStop is set so that stopPress is expected to reach setStop.
            var cover = new Cover { ID = "blind", Name = "Blind", hasStop = true, calls = calls };
            CPLLCSDKPlatformExtension extension = null;
            platform.pairDevice(cover, () => extension = new CPLLCSDKPairedShade(platform, cover));
            Watch(extension);
            Apply(extension);

            // Four commands in order, each expected to reach its own method; 30.0 appears as
            // "position 30" because the double concatenates the double value.
            Run(extension, "togglePress", "open");
            Run(extension, "stopPress", null);
            Run(extension, "positionSet", 30.0);
            Run(extension, "togglePress", "close");
            Assert.Equal(new[] { "open", "stop", "position 30", "close" }, calls);

            // A movement the cover made itself: closing at 40 must be reported as position=40,
            // with the toggle reported False while it closes.
            cover.moved(SOLNOTECMoveState.closing, 40);
            platform.onUpdate(cover);
            Assert.Equal("position=40", seen.Last(s => s.StartsWith("position=")));
            Assert.Equal("toggle=False", seen.Last(s => s.StartsWith("toggle=")));
        }

        private class FirePlace : SOLNOTECFirePlaceDevice
        {
            public List<string> calls;
            public override void setOn() { isOn = true; calls.Add("on"); }
            public override void setOff() { isOn = false; calls.Add("off"); }
            public override void setFlame(long value) { flame.value = value; calls.Add("flame " + value); }
        }

        [Fact]
        public void AFirePlaceIsLitAndItsFlameSet()
        {
            // The fireplace hangs on an entity the test owns instead of one paired with a
            // platform, so the test runs the setup steps itself.
            var owner = new CPLLCSDKDevice("Test", "fireplace");
            owner.Settings.isDevice = true;
            // The flame range runs from 1 to 5 in steps of 1, starting at 1, so flameSet with 4
            // lies inside it; hasSetFlame is set so that a flameSet command is expected.
            var model = new FirePlace { ID = "fireplace", Name = "Fireplace", hasSetFlame = true, calls = calls, flame = new SOLNOTECRange { min = 1, max = 5, step = 1, value = 1 } };
            var device = new CPLLCSDKDeviceFirePlace(owner, model);
            // This callback runs when the configuration is applied: it stores the values, reads
            // the attributes back, and only then calls establishActions and establishEvents; it
            // always reports no errors.
            device.establishAttributes((action, step, values) =>
            {
                owner.Configuration.Update(values);
                device.RetrieveAttributes();
                device.establishActions();
                device.establishEvents();
                return new ConfigurationItemErrors();
            });
            // Order matters: attributes, properties, Link, then Watch and Apply; Apply runs the
            // callback above, which is where establishActions is called before the commands are
            // run.
            device.establishProperties();
            device.Link();
            Watch(owner);
            Apply(owner);

            Run(owner, "togglePress", "open");
            // 4L matches the long parameter of setFlame.
            Run(owner, "flameSet", 4L);
            Assert.Equal(new[] { "on", "flame 4" }, calls);
            Assert.Equal("flame=4", seen.Last(s => s.StartsWith("flame=")));

            model.isOn = false;
            // Here the device-side change is pushed by update on the device object itself, since
            // no platform is involved.
            device.update();
            Assert.Equal("toggle=False", seen.Last(s => s.StartsWith("toggle=")));
            device.Dispose();
        }

        [Fact]
        public void AnEventListDefinesTheConfiguredEventsAndRaisesNoneUnlicensed()
        {
            var owner = new CPLLCSDKDevice("Test", "scenes");
            // Three event slots on a plain base device.
            using var list = new CPLLCSDKDeviceEventList(owner, new SOLNOTECBaseDevice { ID = "scenes", Name = "Scenes" }, 3);
            var raised = 0;
            // Counts every raise, so the test can show that nothing was raised.
            list.onEventRaised = (index, value) => raised++;
            list.establishAttributes((action, step, values) =>
            {
                owner.Configuration.Update(values);
                list.RetrieveAttributes();
                list.establishEvents();
                return new ConfigurationItemErrors();
            });
            list.establishProperties();
            list.Link();
            // Only slots 1 and 3 are given a name; the assertion on Events then shows that slot 2
            // defines no event.
            Apply(owner, new Dictionary<string, object> { ["triggerEvent1"] = "Movie", ["triggerEvent3"] = "Dinner" });

            Assert.Equal(new[] { "triggerEvent1", "triggerEvent3" }, owner.Events.Keys.OrderBy(key => key));
            Assert.False(owner.isLicensed);
            // The owner is not licensed, so triggering all three indices reports 0 and the
            // onEventRaised counter stays at 0.
            Assert.Equal(0, list.trigger("1,2,3"));
            Assert.Equal(0, raised);
        }

        private class Modes : SOLNOTECListButtonsDevice
        {
            public List<string> calls;
            public override void setPress(string item) { calls.Add(item); }
        }

        [Fact]
        public void AnInterlockPressesTheNumberedItemAndFollowsTheDevice()
        {
            var owner = new CPLLCSDKDevice("Test", "modes");
            // Items are numbered from 1 by the command: modePress with 2 picks "Cool", the second
            // of the three.
            var model = new Modes { ID = "modes", Name = "Modes", calls = calls, items = new List<string> { "Heat", "Cool", "Auto" } };
            // "mode" becomes the start of the command name, as modePress shows; 3 matches the
            // number of items.
            using var list = new CPLLCSDKDeviceListInterlock(owner, model, "mode", 3);
            list.establishAttributes((action, step, values) => { owner.Configuration.Update(values); list.establishActions(); return new ConfigurationItemErrors(); });
            list.establishProperties();
            list.Link();
            Apply(owner);

            Run(owner, "modePress", 2);
            Assert.Equal(new[] { "Cool" }, calls);
            Assert.Equal("Cool", list.Current);
            // setMode tells the list the device's own current item, which Current then returns.
            list.setMode("Auto");
            Assert.Equal("Auto", list.Current);
        }

        [Fact]
        public void ARestartNoticeIsHandedOnOnce()
        {
            var owner = new CPLLCSDKDevice("Test", "notice");
            var sent = new List<string[]>();
            // The first delegate sends the values and reports success; the second rewrites them,
            // upper-casing the first field and keeping the second.
            using var notice = new CPLLCSDKRestartNotice(owner, values => { sent.Add(values); return true; }, values => new[] { values[0].ToUpperInvariant(), values[1] });
            // addAttributes goes between beginExtension and endExtension, and endExtension takes
            // the apply callback.
            owner.beginExtension(true);
            notice.addAttributes(new[] { "Title", "Text" }, "Restart|The gateway restarted", "a notice after a restart");
            owner.endExtension((action, step, values) => { owner.Configuration.Update(values); return new ConfigurationItemErrors(); });
            Apply(owner, new Dictionary<string, object> { ["display"] = true });

            // Notified twice, yet sent once.
            notice.notify();
            notice.notify();
            Assert.Single(sent);
            // The first field arrives upper-cased, so the rewrite ran before the send.
            Assert.Equal(sent[0][0].ToUpperInvariant(), sent[0][0]);
        }

        [Fact]
        public void ATypeDefinitionRegistersTheTypesItReferences()
        {
            var owner = new CPLLCSDKDevice("Test", "entry");
            // FromType returns the id of the type and registers it, together with each type it
            // references, in owner.TypeReferences.
            var id = SOLNOTECTypeDefinition.FromType<EntryUserManagementSchedule>(owner);
            Assert.Equal("entryUserManagement:Schedule", id);
            // Ordinal order puts ':' (0x3A) before 'A' (0x41), so the three "entryUserManagement:"
            // keys come before "entryUserManagementAccessType" on every machine, whatever the
            // culture.
            Assert.Equal(new[] { "entryUserManagement:Schedule", "entryUserManagement:TimeInterval", "entryUserManagement:WeeklyAccessTime", "entryUserManagementAccessType" },
                owner.TypeReferences.Keys.OrderBy(key => key, StringComparer.Ordinal));
        }
    }
}
