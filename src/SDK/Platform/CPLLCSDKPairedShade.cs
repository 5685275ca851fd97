/*
 * Links a tri-state device such as a shade to the platform. It uses a native shade entity when
 * native mode is asked for and the device is a cover; otherwise it uses a paired tri-state entity
 * set up with a fixed list of shade screen settings. The constructor makes this choice once, and
 * Link, Update, the setup-page hooks and licence changes then go to whichever entity exists.
 * Applying configuration goes through applyPaired, whose last step rebuilds the favourite actions
 * before it finishes the native or paired setup. _Dispose, registered as the dispose wrapper,
 * releases whichever entity exists.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {

	public class CPLLCSDKPairedShade : CPLLCSDKPlatformExtension {

        private SOLNOTECTriStateDevice     _device;
        private CPLLCSDKDeviceTriState  _paired;
        private CPLLCSDKDeviceShade     _native;

        /// <summary>
        /// native takes effect only when the device is also a SOLNOTECCoverDevice; otherwise the
        /// paired path runs even when native is true. position is used only by the native entity.
        /// </summary>
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECTriStateDevice device, bool testing = false, bool native = false, bool position = false) : base(owner, device.ID) {
            this.Device = device;
            this._device = device;

            // The extension serves as its own Base and Entity, and disposal is routed to _Dispose.
            this.Base = this;
            this.Entity = this;
            this.disposeWrapper = this._Dispose;

            this._module = "SDKPairedShade";

            this.isTesting = testing;
            // The testing flag is stored both on the extension and in Settings.
            Settings.isTesting = testing;

            this.UxCategory = DeviceUxCategory.Shade;


            var cover = device as SOLNOTECCoverDevice;

            if (native && cover != null) {
                this._UpdateNative(cover, position);
            }
            else {
                // Paired shade settings: UI keys, icons and texts for open, close and stop, auto
                // transition in minutes and seconds with Thirty as the default. The stop prompt
                // appears only when the device reports hasStop. All of these are set before the
                // paired entity is created and its attributes and properties are established.
                Settings.ui = "shadeScreen";
                Settings.hasAuto = true;
                Settings.coverType = "shade";
                Settings.uiTitle = "shadeTitle";
                Settings.isDevice = true;
                Settings.iconClose = "shade_close";
                Settings.textClose = "Close";
                Settings.uiClose = "shadeClosing";
                Settings.uiCloseFeedback = "shadeClose";
                Settings.uiClosing = "shadeClosing";
                Settings.hasClose = true;
                Settings.iconStop = "shade_stop";
                Settings.textStop = "STOP";
                Settings.uiStop = "shadeStop";
                Settings.uiOpening = "shadeOpening";
                Settings.iconOpen = "shade_open";
                Settings.textOpen = "Open";
                Settings.uiOpen = "shadeOpening";
                Settings.uiOpenFeedback = "shadeOpen";
                Settings.hasOpen = true;
                Settings.uiAutoMinutes = "shadeTransitionTimeMinutes";
                Settings.uiAutoSeconds = "shadeTransitionTimeSeconds";
                Settings.promptScreen = true;
                Settings.promptFields = true;
                Settings.promptAuto = true;
                Settings.promptAutoSeconds = true;
                Settings.promptStop = device.hasStop;
                Settings.promptTransition = true;
                Settings.promptIcons = true;
                Settings.defAuto = "Thirty";

                this._paired = new CPLLCSDKDeviceTriState(this.Base, this._device);
                this._paired.establishAttributes(ApplyConfigurationItems);
                this._paired.establishProperties();
            }
        }

        public override string ToString() { return $"SDKPairedShade {this._device.Name}"; }

        /// <summary>
        /// Native path: applies the native shade settings, shows the transition prompt only if the
        /// cover supports transitions, removes the paired property UI, then creates the native
        /// shade and sets hasPosition before its attributes are established.
        /// </summary>
        private void _UpdateNative(SOLNOTECCoverDevice device, bool position) {
            onConsole?.Invoke($"Update {Global.moduleName} '{device.Name}' native '{position}'/'{device.hasTransition}'");

            nativeSettings("shade");
            Settings.promptTransition = device.hasTransition;

            removePropertiesUI();

            this._native = new CPLLCSDKDeviceShade(this, device);

            this._native.hasPosition = position;
            this._native.establishAttributes(ApplyConfigurationItems);

        }
        /// <summary>
        /// Updates the blind device.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' device");

            // The cast throws InvalidCastException for a device that is not a
            // SOLNOTECTriStateDevice.
            this._device = (SOLNOTECTriStateDevice)device;
        }
        /// <summary>
        /// Start-Up (Open)
        /// </summary>
        public override void Link() {
            onConsole?.Invoke($"Start-up {Global.moduleName} '{this._device.Name}';testing={isTesting},native={this._native != null}");

            this._name = this._device.Name;
            // Link errors go to onException rather than up to the platform.
            try {
                if (this._native != null) {
                    this._native.onConsole = this.toConsole;
                    this._native.onException = this.onException;
                    this._native.Link();
                }
                else {
                    this._paired.onConsole = this.toConsole;
                    this._paired.onException = this.onException;
                    this._paired.Link();
                }
            }
            catch (Exception ex) { onException("startup device", ex); }
        }

        /// <summary>
        /// The licence state goes to the native entity when there is one; paired mode keeps the
        /// base handling. onIsLicensed follows the same split with true.
        /// </summary>
        public override void onLicenseExpired() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' lost license");

            if (this._native != null) this._native.licenseStateChanged(false);
            else base.onLicenseExpired();
        }

        public override void onIsLicensed() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' is licensed");

            if (this._native != null) this._native.licenseStateChanged(true);
            else base.onIsLicensed();
        }

        /// <summary>
        /// Removes both favourite actions first, then adds back each one only if the cover reports
        /// support, so an action disappears once the device no longer supports it. A device that is
        /// not a cover ends up with neither action.
        /// </summary>
        private void _NativeActions() {
            var native = this._device as SOLNOTECCoverDevice;
            var prefix = $"Update {Global.moduleName} '{this._device.Name}' hasFavorite={native?.hasFavorite},hasSaveFavorite={native?.hasSaveFavorite}";

            onConsole?.Invoke(prefix);

            SOLNOTECAction.Remove(this, "favorite");
            SOLNOTECAction.Remove(this, "saveFavorite");

            if (native == null) return;

            // Each handler logs the command and calls the cover's handler. The closure captures
            // native, so it keeps the device that was current when the action was built, even
            // after updateDevice.
            if (native.hasFavorite) SOLNOTECAction.SQ(this, "favorite", "favoriteSave").onExecuted = (source, args) => {
                onConsole?.Invoke($"Command {Global.moduleName} '{this._device.Name}' favorite");
                native.setFavorite();
            };

            if (native.hasSaveFavorite) SOLNOTECAction.SQ(this, "saveFavorite", "favoriteSetting").onExecuted = (source, args) => {
                onConsole?.Invoke($"Command {Global.moduleName} '{this._device.Name}' saveFavorite");
                native.saveFavorite();
            };
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            return applyPaired(this._device, action, stepId, values, this._Paired_configuration);
        }

        /// <summary>
        /// Only native mode logs the state and skips updates while unlicensed; paired updates
        /// always run.
        /// </summary>
        public override void Update() {
            if (this._native != null) {
                onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' licensed={isLicensed},state={this._device.state},available={this._device.isAvailable}");

                if (isLicensed) this._native.Update();
            }
            else this._paired.update();
        }

        public override void onInitialize() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' Setup Device - Initialize");

            if (this._native != null) this._native.Update();
            else this._paired.updateUIInitialize();
        }

        public override void onUpdate() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' Setup Device - Update");

            if (this._native != null) this._native.Update();
            else this._paired.updateUI();
        }

        /// <summary>
        /// Only one entity exists, depending on the mode, so both calls use the null-conditional
        /// operator.
        /// </summary>
        private void _Dispose() {
            this._paired?.Dispose();
            this._native?.Dispose();
        }

        /// <summary>
        /// The favourite actions are rebuilt first. If eDict has any entries, the rest is skipped,
        /// so neither the native initialisation nor the paired page apply runs. Native mode
        /// re-initialises and raises the definition-changed event but does not push an update here,
        /// then polls if the device supports polling. Paired mode applies the page with the flag
        /// set to false.
        /// </summary>
        private void _Paired_configuration() {
            this._NativeActions();

            if (this.eDict.Count > 0) return;

            if (this._native != null) {
                this._native.handleInitialization();

                RaiseDefinitionChangedEvent();

                if (this._device.hasPolling) this._device.pollingUpdate();
            }
            else this.applyPage(this._paired, this._device, false);
        }
    }
}
