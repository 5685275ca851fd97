using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.SDK.Support;
using ApplyConfigurationAction = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Names shared by everything a platform drives.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// The name of the running platform, set when it is created; log lines start with it.
        /// </summary>
        public static string moduleName = "SOLNOTEC";
    }

    /// <summary>
    /// The base of a driver that links to one remote system and pairs the devices it finds. It
    /// keeps the platform's configuration, runs the driver's apply handler for each applied step,
    /// keeps linking through a CPLLCSDKLinker, pairs each found device once as an extension and
    /// passes on its updates, and checks the licence on every apply.
    /// </summary>
    public abstract class CPLLCSDKPlatform : CPLLCSDKDevice, IDisposable
    {
        public const string debugKey = "debug";
        public const string licenceKey = "lm-licence-code";
        private const string tcpStep = "connectivity";

        private readonly IComponentLogger logger;
        private readonly string model;
        private readonly string id;
        private readonly CPLLCSDKLinker linker;
        private readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();
        private readonly Dictionary<string, string> errors = new Dictionary<string, string>();
        private Action<ApplyConfigurationAction, string> apply;
        private string linkStep;
        private bool debug;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice protoDevice, string languageToken, string userManualToken)
            : base(args.DeviceModel, args.ControllerId, args.Logger)
        {
            logger = args.Logger;
            model = args.DeviceModel;
            id = args.ControllerId;
            Device = protoDevice;
            Global.moduleName = languageToken;
            isTesting = CPLLCIO.isTesting();
            linker = new CPLLCSDKLinker(this, protoDevice.Name, languageToken) { console = () => onConsole, onException = onException };
        }

        public const string ipAddressKey = CPLLCIO.cErrAddress;
        public const string portKey = "ipport";

        /// <summary>
        /// Writes to the controller's console; onConsole is this while debug output is on, else
        /// null.
        /// </summary>
        public Action<string> toConsole { get { return text => CrestronConsole.PrintLine(Global.moduleName + ": " + text); } }
        public Action<string> onConsole { get { return debug ? toConsole : null; } }

        public DataDrivenConfigurationController ConfigurationController { get { return Configuration.ConfigurationController; } }
        public bool useNativeSensors { get { return Configuration.getBool("native-sensors"); } }
        public string tempScale { get { return Configuration.getString(CPLLCSDKUIElement.tempScaleKey); } }

        /// <summary>
        /// The devices paired so far, by their id.
        /// </summary>
        public IDictionary<string, IPlatformExtension> Paired { get { lock (paired) return new Dictionary<string, IPlatformExtension>(paired); } }

        /// <summary>
        /// The errors found in the step being applied, by item id.
        /// </summary>
        public Dictionary<string, string> getErrors() { return errors; }

        /// <summary>
        /// Tells the host: its log gets every message, the controller's error log the errors.
        /// </summary>
        private void report(string text)
        {
            logger?.Log(Global.moduleName + ": " + text);
            onConsole?.Invoke(text);
        }

        public void onError(string message)
        {
            ErrorLog.Error(Global.moduleName + ": " + message);
            report(message);
        }

        public void onException(string source, Exception ex)
        {
            ErrorLog.Error(Global.moduleName + ": " + source + ": " + ex.Message);
            report(source + ": " + ex);
        }

        public void beginPlatform()
        {
            onConsole?.Invoke("beginPlatform");
            Configuration.onException = onException;
        }

        /// <summary>
        /// The maker's items: who developed the driver, and the licensing link and code.
        /// </summary>
        public void establishSOLNOTEC()
        {
            Configuration.addDevelopedBy();
            Configuration.addLM();
            Configuration.addBoolean(debugKey, "Debug", "Write the driver's trace to the console", false, false);
        }

        /// <summary>
        /// Hands the finished configuration to the host; the last step is the one whose apply
        /// links.
        /// </summary>
        public void endPlatform()
        {
            linkStep = Configuration.Args.Steps.Steps.Last().StepId;
            endExtension(applyPlatform);
        }

        public void useApply(Action<ApplyConfigurationAction, string> apply) { this.apply = apply; }

        public bool isTcpStep(ApplyConfigurationAction action, string stepName) { return action == ApplyConfigurationAction.Apply && stepName == tcpStep; }
        public bool isLinkStep(ApplyConfigurationAction action, string stepName) { return action == ApplyConfigurationAction.Apply && (string.IsNullOrEmpty(stepName) || stepName == linkStep); }

        private ConfigurationItemErrors applyPlatform(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            errors.Clear();
            try
            {
                Configuration.Update(values);
                if (Configuration.getBool(debugKey) != debug) handleDebug();
                checkLicence();
                apply?.Invoke((ApplyConfigurationAction)(int)action, stepId);
            }
            catch (Exception ex) { onException("apply " + stepId, ex); }
            return new ConfigurationItemErrors(errors);
        }

        /// <summary>
        /// Turns debug output on or off as configured and hands the console on.
        /// </summary>
        protected virtual void handleDebug()
        {
            debug = Configuration.getBool(debugKey);
            Configuration.onConsole = onConsole;
        }

        /// <summary>
        /// Asks the licensing service about the configured code and tells every paired device
        /// when the answer changes.
        /// </summary>
        private void checkLicence()
        {
            var code = Configuration.getString(licenceKey) ?? string.Empty;
            var licensed = code.Length > 0 && SOLNOTECLicensing.check(code, model, id);
            if (licensed == isLicensed) return;
            isLicensed = licensed;
            report(licensed ? "licensed" : "not licensed");
            foreach (var extension in Paired.Values) licence(extension);
        }

        private void licence(IPlatformExtension extension)
        {
            if (isLicensed) extension.onIsLicensed();
            else extension.onLicenseExpired();
        }

        public void linkAgain(Action link) { linker.linkAgain(link); }
        public void linkInBackground(string key, Action link) { linker.linkInBackground(key, link); }
        public void linkDone() { linker.linkDone(); }
        public string linkedKey { get { return linker.linkedKey; } }

        /// <summary>
        /// Nothing answered at the item's value: the item shows the message.
        /// </summary>
        public void noAnswer(string key, string message)
        {
            if (!errors.ContainsKey(key)) errors.Add(key, message);
            report(key + ": " + message);
        }

        public void linkBegun()
        {
            initializing = true;
            report("link begun");
        }

        /// <summary>
        /// The first answer is in: the devices it paired show their state.
        /// </summary>
        public void linkEnded()
        {
            initializing = false;
            var all = Paired.Values;
            report("link ended, " + all.Count + " devices");
            foreach (var extension in all) extension.onInitialize();
        }

        public bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            lock (paired) return paired.ContainsKey(device.ID);
        }

        /// <summary>
        /// Pairs a device once; create gives the extension for it, or null for a kind the platform
        /// does not pair.
        /// </summary>
        public void pairDevice(SOLNOTECBaseDevice device, Func<IPlatformExtension> create)
        {
            var extension = create();
            if (extension == null) return;
            lock (paired)
            {
                if (paired.ContainsKey(device.ID)) { extension.Dispose(); return; }
                paired.Add(device.ID, extension);
            }
            extension.Link();
            licence(extension);
            report("paired " + device.ID + ": " + device.Name);
        }

        /// <summary>
        /// A paired device has new readings.
        /// </summary>
        public void onUpdate(SOLNOTECBaseDevice device)
        {
            IPlatformExtension extension;
            lock (paired) if (!paired.TryGetValue(device.ID, out extension)) return;
            extension.updateDevice(device);
            extension.Update();
        }

        public virtual void Dispose()
        {
            linker.Dispose();
            stopPolling();
            List<IPlatformExtension> all;
            lock (paired) { all = paired.Values.ToList(); paired.Clear(); }
            foreach (var extension in all) extension.Dispose();
        }
    }
}
