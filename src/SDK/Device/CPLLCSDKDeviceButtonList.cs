/*
 * Shows a list device's buttons as owner properties named from item plus a 1-based number, so item
 * "scene" gives scene1, scene2 and so on, and builds a page with one button per name. Link and
 * update copy the device's names into the list and publish them, clearing the numbered slots
 * beyond the last name. A host "Press" command carries a number, which the list turns back into a
 * button name and hands to the device.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Shows the buttons of a list device as numbered owner properties (item1, item2, ...) and
    /// passes a press of number n from the host to the device as the n-th button's name.
    /// </summary>
    public class CPLLCSDKDeviceButtonList : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        protected readonly ICPLLCOwner owner;
        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly string item;
        private Action<string> console;

        public Action<string, Exception> onException;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.item = item;
            Source = device;
            Settings = owner.Settings;
            // newList is virtual and reads Settings, so Settings must be assigned before this
            // call.
            _list = newList(item, number);
        }

        public Action<string> onConsole
        {
            // The console is only passed on while the owner is testing or when there is no owner.
            get { return (owner == null || owner.isTesting) ? console : null; }
            set { console = value; }
        }

        public SOLNOTECListButtonsDevice Source { get; }
        public CPLLCSDKDeviceSettings Settings { get; }
        /// <summary>
        /// The settings of the list, as the list kind reads them.
        /// </summary>
        protected CPLLCSDKDeviceSettings cover { get { return Settings; } }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(Settings, cover.coverType, 100, item, number);
        }

        private string key(int index) { return item + index; }

        public void Link()
        {
            onConsole?.Invoke("ButtonList " + Source.Name + " linked");
            _list.setItems(Source.items);
            updateUIInitialize();
        }

        public void licenseStateChanged(bool state)
        {
            CPLLCSDKExtensionBase.setOnline(owner, Source, state, onConsole, CPLLCSDKExtensionBase.consoleSymbol);
        }

        public void handleInitialization() { updateUIInitialize(); }

        public void enableDisableUI(bool state)
        {
            // On true the page of buttons is shown, on false the platform's disabled page.
            CPLLCSDKExtensionBase.showUI(owner, state ? createUI() : CPLLCSDKExtensionBase.disabledUI(Settings, Source, onConsole, CPLLCSDKExtensionBase.consoleSymbol), state, onConsole);
        }

        private string createUI()
        {
            var ui = CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom, Settings.hasClick, Settings.hasTileOnly, Settings.hasPin) + CPLLCSDKUIX.uiPageBegin(item, true) + CPLLCSDKUIX.uiButtonGroupBegin(4);
            // Buttons are numbered from 1 to match the property keys and the Press value, so
            // button i shows Items[i - 1].
            for (int i = 1; i <= _list.Items.Count; i++) ui += CPLLCSDKUIX.uiControl("button", key(i), 6, " label=\"" + CPLLCSDKUIX.escape(_list.Items[i - 1]) + "\"");
            return ui + CPLLCSDKUIX.uiButtonGroupEnd(4) + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter();
        }

        public void update()
        {
            _list.setItems(Source.items);
            updateUI();
        }

        public void updateUI()
        {
            // Nothing is published while the owner is in error, still initializing or unlicensed;
            // updateUIInitialize itself has no such check.
            if (owner.Base._hasError || owner.initializing || !owner.isLicensed) return;
            updateUIInitialize();
        }

        public void updateUIInitialize()
        {
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                // This runs over all Number slots rather than only the current items, so with
                // Number 10 and 3 names, item4 to item10 are set to empty and names from a longer
                // earlier list do not remain.
                for (int i = 1; i <= _list.Number; i++)
                    if (owner.Properties.TryGetValue(key(i), out var property))
                        ((SOLNOTECProperty<string>)property).Value = i <= _list.Items.Count ? _list.Items[i - 1] : string.Empty;
            }
            // This is set even when none of the properties exist yet.
            owner.isInitialized = true;
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            owner.beginExtension(true);
            owner.endExtension(func);
        }

        public void RetrieveAttributes() { }

        public void establishProperties()
        {
            owner.Base.establishPropertiesUI();
            owner.Base.establishPropertiesMain();
            // Every slot starts empty; Link or update fills them from the device.
            for (int i = 1; i <= _list.Number; i++) owner.Properties[key(i)] = new SOLNOTECProperty<string>(owner, key(i)) { Value = string.Empty };
        }

        /// <summary>
        /// The "Press" command takes the 1-based number of the button as its value.
        /// </summary>
        public void establishActions()
        {
            SOLNOTECAction.UI(owner, item + "Press").onExecuted = (source, args) =>
            {
                try
                {
                    // A Press with no value does nothing.
                    if (!args.TryGetValue("value", out var raw)) return;
                    // The value is read as an integer in the invariant culture, so a value that is
                    // not a number throws and is reported through onException, not raised to the
                    // host.
                    var pressed = _list.press(Convert.ToInt32(raw.RawValue, System.Globalization.CultureInfo.InvariantCulture));
                    onConsole?.Invoke("ButtonList " + Source.Name + " press " + pressed);
                    // A null result from the list means no button name, and the device is not told
                    // of a press.
                    if (pressed != null) Source.setPress(pressed);
                }
                catch (Exception ex) { onException?.Invoke("ButtonList " + Source.Name + " press", ex); }
            };
        }

        public void establishEvents() { }

        public void Dispose()
        {
            // Only the Press command is removed; the numbered properties stay with the owner.
            SOLNOTECAction.Remove(owner, item + "Press");
        }
    }
}
