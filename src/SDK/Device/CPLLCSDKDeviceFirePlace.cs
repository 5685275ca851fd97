/*
 * Bridges a fireplace device object to the control system's extension UI. The constructor creates
 * one UI control per feature the device reports, and the establish methods register those
 * controls' attributes, properties, actions and events with the owner. Link wires each control's
 * callbacks to the device's setters, pushes current device values, and then builds and refreshes
 * the UI. After that, update copies device state into the controls, rewrites the text display,
 * fires events when the device's error list changes, and calls updateUI. Setpoints are converted
 * between the device's temperature unit and the chosen display unit in both directions.
 */
using SOLNOTEC;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceFirePlace : ICPLLCDevice, ICPLLCDeviceExtension
    {
        /// <summary>
        /// Maps each sleep-timer label to its length in seconds; for example "2:00" is 7200. The
        /// labels are the drop-down choices, and the seconds are what is sent to the device.
        /// Display order comes from how this dictionary enumerates, and sleepTimerLabel falls back
        /// to the last filtered entry.
        /// </summary>
        private static readonly Dictionary<string, long> sleepTimerOptions = new Dictionary<string, long>()
        {
            { "Off", 0 },
            { "0:15", 15 * 60 },
            { "0:30", 30 * 60 },
            { "1:00", 60 * 60 },
            { "2:00", 2 * 60 * 60 },
            { "3:00", 3 * 60 * 60 },
            { "4:00", 4 * 60 * 60 },
            { "8:00", 8 * 60 * 60 }
        };

        /// <summary>
        /// Keys of the error and cleared events this instance registered, so establishEvents can
        /// remove them before it registers them again.
        /// </summary>
        private readonly List<string> _eventNames = new List<string>();

        private Action<string> _onConsole;
        public Action<string> onConsole
        {
            // Logging through this property only happens when there is no owner or the owner is in
            // testing mode; otherwise it returns null and every onConsole?.Invoke here does
            // nothing. Sub-controls are handed the raw field instead, so they get the handler
            // whatever the mode.
            get { return (_owner == null || _owner.isTesting) ? _onConsole : null; }
            set { _onConsole = value; }
        }

        /// <summary>
        /// Receives the context name and the exception for every caught failure in this class, and
        /// is also added to each sub-control's onException.
        /// </summary>
        public Action<string, Exception> onException;

        private CPLLCSDKExtensionUIEnableDisable enableDisable;
        private CPLLCSDKExtensionUIScreen screen;
        private CPLLCSDKExtensionUIPinCode pinCode;
        private CPLLCSDKExtensionUIToggle power;
        private CPLLCSDKExtensionUISlider<long> setFlame;
        private CPLLCSDKExtensionUIRelay fan;
        private CPLLCSDKExtensionUISlider<long> setFan;
        private CPLLCSDKExtensionUIToggleSlider<long> light1Level;
        private CPLLCSDKExtensionUIToggleSwitch light1OnOff;
        private CPLLCSDKExtensionUIToggleSlider<long> light2Level;
        private CPLLCSDKExtensionUIToggleSwitch light2OnOff;
        private CPLLCSDKExtensionUIToggleSlider<long> light3Level;
        private CPLLCSDKExtensionUIToggleSwitch light3OnOff;
        private CPLLCSDKExtensionUIToggleSwitch pilot;
        private CPLLCSDKExtensionUIToggleSwitch thermostat;
        private CPLLCSDKExtensionUISlider<long> setpoint;
        private CPLLCSDKExtensionUIDropDown sleepTimer;
        private CPLLCSDKExtensionUITextDisplay textDisplay;
        /// <summary>
        /// The device error list seen on the previous updateDisplay call; it is null until the
        /// first call. New errors and the all-cleared case are found by comparing against it.
        /// </summary>
        private List<string> lastErrors;

        /// <summary>
        /// Optional hook run inside establishAttributes, between beginExtension and endExtension,
        /// so extra attributes are registered in the same batch as the built-in ones.
        /// </summary>
        public Action addAttributes;

        private SOLNOTEC.BaseClass.SOLNOTECFirePlaceDevice _device;
        private ICPLLCOwner _owner;
        private CPLLCSDKDeviceSettings _settings;

        /// <summary>
        /// Prefix used by eventKey to build per-error event ids.
        /// </summary>
        public const string ceError = "ceError";
        /// <summary>
        /// Id of the event fired when the error list goes from non-empty to empty.
        /// </summary>
        public const string ceCleared = "ceErrorsCleared";

        /// <summary>
        /// Creates only the controls whose feature the device or settings report, so most fields
        /// may stay null and are accessed with ?. elsewhere. Screen, pinCode and power are always
        /// created unless an earlier step throws.
        /// </summary>
        public CPLLCSDKDeviceFirePlace(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECFirePlaceDevice device)
        {
            try
            {
                _device = device;
                _owner = owner;
                _settings = owner.Settings;

                if (_settings.hasEnableDisable)
                {
                    // The enable/disable control exists only when settings ask for it;
                    // RetrieveAttributes and updateDisplay treat a missing one as enabled.
                    enableDisable = new CPLLCSDKExtensionUIEnableDisable(_owner, CPLLCSDKExtensionUIEnableDisable.eIconGear, 0);
                }

                screen = new CPLLCSDKExtensionUIScreen(_owner, _device, _settings, 10);

                pinCode = new CPLLCSDKExtensionUIPinCode(_owner, _device, _settings, 20);

                power = new CPLLCSDKExtensionUIToggle(_owner, _device, _settings, 30
                    , CPLLCSDKUIX.closeButton(_settings)
                    , CPLLCSDKUIX.openButton(_settings)
                    );

                // The flame slider's range is not set here; establishProperties sets it from the
                // device's flame min, max and step.
                if (_device.hasSetFlame)
                {
                    setFlame = new CPLLCSDKExtensionUISlider<long>(_owner, "flame", 35, string.Empty)
                    {
                        useSegmented = true,
                        useGroup = false
                    };
                }

                // The fan is shown as a relay with its own Off/On buttons and a separate settings
                // object, so its title and icons do not change the main power toggle's settings.
                if (_device.hasFan)
                {
                    CPLLCSDKUIXButton fanClose = CPLLCSDKUIX.closeButton(_settings);
                    fanClose.icon = "fan-off";
                    fanClose.text = "Off";
                    fanClose.uiText = fanClose.text;
                    fanClose.active = true;
                    fanClose.hasAction = true;
                    CPLLCSDKUIXButton fanOpen = CPLLCSDKUIX.openButton(_settings);
                    fanOpen.icon = "fan";
                    fanOpen.text = "On";
                    fanOpen.active = true;
                    fanOpen.hasAction = true;
                    fanOpen.uiText = fanOpen.text;
                    CPLLCSDKDeviceSettings fanSettings = new CPLLCSDKDeviceSettings
                    {
                        coverType = "Fan",
                        uiTitle = "Fan",
                        hasActions = true,
                        promptFields = false
                    };
                    fan = new CPLLCSDKExtensionUIRelay(_owner, new SOLNOTECRelayDevice(), fanSettings, 40, fanClose, fanOpen, false, false)
                    {
                        showsTile = false
                    };

                    // The fan-speed slider is nested under hasFan, so a device that reports
                    // hasSetFan without hasFan gets no speed control.
                    if (_device.hasSetFan)
                    {
                        setFan = new CPLLCSDKExtensionUISlider<long>(_owner, "fanSpeed", 45, string.Empty)
                        {
                            useGroup = false
                        };
                    }
                }

                // Add the device lights
                if (_device.light.isPresent)
                {
                    // Each light gets exactly one control: a level slider when the sub-light
                    // reports a level, otherwise a plain on/off switch. The other field stays
                    // null.
                    if (_device.light.hasLevel)
                    {
                        light1Level = new CPLLCSDKExtensionUIToggleSlider<long>(_owner, "light1", 70, "1")
                        {
                            hasSequence = true
                        };
                    }
                    else
                    {
                        light1OnOff = new CPLLCSDKExtensionUIToggleSwitch(_owner, "light1", 75, "On", "Off")
                        {
                            hasSequence = true
                        };
                    }
                }

                // Same choice for the second light, which is backed by the device's upLight.
                if (_device.upLight.isPresent)
                {
                    if (_device.upLight.hasLevel)
                    {
                        light2Level = new CPLLCSDKExtensionUIToggleSlider<long>(_owner, "light2", 80, "1")
                        {
                            hasSequence = true
                        };
                    }
                    else
                    {
                        light2OnOff = new CPLLCSDKExtensionUIToggleSwitch(_owner, "light2", 85, "On", "Off")
                        {
                            hasSequence = true
                        };
                    }
                }

                // Same choice for the third light, which is backed by the device's downLight.
                if (_device.downLight.isPresent)
                {
                    if (_device.downLight.hasLevel)
                    {
                        light3Level = new CPLLCSDKExtensionUIToggleSlider<long>(_owner, "light3", 90, "1")
                        {
                            hasSequence = true
                        };
                    }
                    else
                    {
                        light3OnOff = new CPLLCSDKExtensionUIToggleSwitch(_owner, "light3", 95, "On", "Off")
                        {
                            hasSequence = true
                        };
                    }
                }

                if (_device.hasPilot)
                {
                    pilot = new CPLLCSDKExtensionUIToggleSwitch(_owner, "pilot", 50, "On", "Off")
                    {
                        hasSequence = true,
                        hasSave = false
                    };
                }

                // The setpoint slider is created only together with the thermostat switch. Link
                // relies on this and uses setpoint without a null check inside the thermostat
                // block.
                if (_device.hasThermostat)
                {
                    thermostat = new CPLLCSDKExtensionUIToggleSwitch(_owner, "thermostat", 55, "On", "Off")
                    {
                        hasSequence = true,
                        hasSave = false
                    };
                    setpoint = new CPLLCSDKExtensionUISlider<long>(_owner, "setpoint", 56, string.Empty)
                    {
                        useGroup = false,
                        hasSave = false
                    };
                    setpoint.Label = "setpoint";
                    // The suffix is fixed when the control is built, from the display unit chosen
                    // at that moment, for example "{0}&deg;F".
                    setpoint.Format = "{0}" + uiSuffix();
                }

                if (_device.hasSleepTimer)
                {
                    sleepTimer = new CPLLCSDKExtensionUIDropDown(_owner, "sleepTimer", 60, _settings)
                    {
                        SequenceName = "Sleep Timer",
                        hasSave = false
                    };
                }

                // The text display has three lines, filled by updateDisplay with room temperature,
                // remaining timer and error text. It is only needed when at least one of those can
                // appear.
                if (_device.hasRoomTemp || _device.hasSleepTimer || _device.errorNames.Count > 0)
                {
                    textDisplay = new CPLLCSDKExtensionUITextDisplay(_owner, "displayText", 65, 3);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDevice(" + _device.Name + ")", e);
            }
        }
        /// <summary>
        /// Stops the owner's polling first so no poll-driven update reaches controls that are being
        /// disposed. Then it disposes whichever controls were created.
        /// </summary>
        public void Dispose()
        {
            _owner.stopPolling();

            enableDisable?.Dispose();

            screen?.Dispose();
            pinCode?.Dispose();
            power?.Dispose();
            setFlame?.Dispose();
            fan?.Dispose();
            setFan?.Dispose();
            light1Level?.Dispose();
            light1OnOff?.Dispose();
            light2Level?.Dispose();
            light2OnOff?.Dispose();
            light3Level?.Dispose();
            light3OnOff?.Dispose();
            pilot?.Dispose();
            thermostat?.Dispose();
            setpoint?.Dispose();
            sleepTimer?.Dispose();
            textDisplay?.Dispose();
        }

        /// <summary>
        /// Must run after construction and before the owner starts polling. Each control gets its
        /// logging, exception and change handlers and is seeded with the device's current value.
        /// The UI is then built with updateUIInitialize and refreshed with updateUI.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke("link(" + _device.Name + ")");

                CPLLCSDKExtensionBase.linkEnableDisable(
                    _owner
                    , enableDisable
                    , _device
                    , enableDisableUI
                    , _onConsole
                    , onException
                    , CPLLCSDKExtensionBase.consoleSymbol
                    );

                screen.onConsole = _onConsole;
                screen.onException += onException;

                // Link the PIN Code
                pinCode.onConsole = _onConsole;
                pinCode.onException += onException;
                // pinCode is linked before its lock and unlock handlers are attached, and power
                // has all of its handlers attached before its own Link call.
                pinCode.Link(_settings.isTesting);
                pinCode.onPinLocked += locked;
                pinCode.onPinUnLocked += unLocked;

                // Link the On/Off Button
                power.onConsole = _onConsole;
                power.onException += onException;
                // Pressing the power button extends the PIN unlock timer through extendCode, so a
                // user who is working the control is not locked out mid-use.
                power.onButtonPressed += extendCode;
                power.onStateChanged += toggleStateChange;
                power.onValueChanged += deviceChange;
                power.Link(_settings.isTesting);

                power.setValue(_device.isOn);

                if (_device.hasSetFlame)
                {
                    setFlame.onConsole = _onConsole;
                    setFlame.onException += onException;
                    setFlame.onValueChanged += setFlameDeviceChange;

                    // Flame and fan speed are stored as doubles on the device and truncated to
                    // long for the slider.
                    setFlame.setValue((long)_device.flame.value);
                }

                if (_device.hasFan)
                {
                    fan.onConsole = _onConsole;
                    fan.onException += onException;
                    fan.onValueChanged += fanDeviceChange;
                    fan.Link(_owner.isTesting);

                    fan.setValue(_device.fanIsOn);

                    if (_device.hasSetFan)
                    {
                        setFan.onConsole = _onConsole;
                        setFan.onException += onException;
                        setFan.onValueChanged += setFanDeviceChange;

                        setFan.setValue((long)_device.fanSpeed.value);
                    }
                }

                // Passes an accessor for the device's main light rather than the light itself,
                // together with whichever of the level or on/off controls exists for it.
                CPLLCSDKExtensionBase.linkSubLight(
                    _owner
                    , _settings
                    , _device
                    , lightFunction
                    , "light1"
                    , false
                    , light1Level
                    , light1OnOff
                    , _onConsole
                    , onException
                    , CPLLCSDKExtensionBase.consoleSymbol
                    );

                CPLLCSDKExtensionBase.linkSubLight(
                    _owner
                    , _settings
                    , _device
                    , upLightFunction
                    , "light2"
                    , true
                    , light2Level
                    , light2OnOff
                    , _onConsole
                    , onException
                    , CPLLCSDKExtensionBase.consoleSymbol
                    );

                CPLLCSDKExtensionBase.linkSubLight(
                    _owner
                    , _settings
                    , _device
                    , downLightFunction
                    , "light3"
                    , false
                    , light3Level
                    , light3OnOff
                    , _onConsole
                    , onException
                    , CPLLCSDKExtensionBase.consoleSymbol
                    );

                if (pilot != null)
                {
                    pilot.onConsole = _onConsole;
                    pilot.onException += onException;
                    pilot.onValueChanged += pilotDeviceChange;
                    pilot.setValue(_device.pilot);
                }

                if (thermostat != null)
                {
                    thermostat.onConsole = _onConsole;
                    thermostat.onException += onException;
                    thermostat.onValueChanged += thermostatDeviceChange;
                    thermostat.setValue(_device.thermostatOn);

                    setpoint.onConsole = _onConsole;
                    setpoint.onException += onException;
                    setpoint.onValueChanged += setpointDeviceChange;
                    // The device setpoint is converted to the display unit and rounded to a whole
                    // number before it is shown. For example, a converted 71.6 shows as 72.
                    setpoint.setValue((long)Math.Round(convertedFromCelsiusToDevice(_device.setpoint.value)));
                }

                if (sleepTimer != null)
                {
                    sleepTimer.onConsole = _onConsole;
                    sleepTimer.onException = onException;
                    sleepTimer.onValueChanged = sleepTimerDeviceChange;
                    // The device's sleep timer in seconds is turned into a drop-down label; see
                    // sleepTimerLabel for values that match no option.
                    sleepTimer.setValue(sleepTimerLabel(_device.sleepTimer));
                }

                if (textDisplay != null)
                {
                    textDisplay.onConsole = _onConsole;
                    textDisplay.onException += onException;
                }

                // Initialization runs before updateUI. updateUI would otherwise start it lazily,
                // but here the first full UI state is built inside one batched update.
                updateUIInitialize();

                updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke("link(" + _device.Name + ")", e);
            }
        }

        /// <summary>
        /// Called when the license state changes; it only changes the online state, and controls
        /// are refreshed on the next update.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0}licenseStateChanged({1}): {2}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, state));
            setOnline(state);
        }
        private void setOnline(bool state)
        {
            CPLLCSDKExtensionBase.setOnline(_owner, _device, state, onConsole, CPLLCSDKExtensionBase.consoleSymbol);
        }

        /// <summary>
        /// Registers every control's configuration attributes between beginExtension and
        /// endExtension, in the order listed. Sliders get their lower bound: the raw device minimum
        /// for flame and fan speed, and the converted, rounded-up minimum for the setpoint.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}establishAttributes({1}, {2}, {3}): {4}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, _owner.isTesting, _device.Model, _device.ID, _owner));
                _owner.beginExtension(true);

                screen?.establishAttributes();
                pinCode?.establishAttributes();
                power?.establishAttributes();
                enableDisable?.establishAttributes();
                setFlame?.establishAttributes((long)_device.flame.min);
                fan?.establishAttributes();
                setFan?.establishAttributes((long)_device.fanSpeed.min);

                light1Level?.establishAttributes();
                light1OnOff?.establishAttributes();
                light2Level?.establishAttributes();
                light2OnOff?.establishAttributes();
                light3Level?.establishAttributes();
                light3OnOff?.establishAttributes();
                pilot?.establishAttributes();
                thermostat?.establishAttributes();
                setpoint?.establishAttributes(sleepTimerConvertedSetpoint());
                sleepTimer?.establishAttributes();

                addAttributes?.Invoke();

                _owner.endExtension(func);
            }
            catch (Exception e)
            {
                onException?.Invoke("establishAttributes(" + _device.Name + ")", e);
            }
        }
        /// <summary>
        /// Reads stored configuration back into the controls. The PIN code is read first because
        /// its result sets _settings.hasPin, and enableDisableUI below builds the UI header from
        /// that flag.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("RetrieveAttributes(" + _device.Name + ")");

            pinCode?.retrieveAttributes();
            _settings.hasPin = pinCode?.hasPinCode ?? false;

            screen?.retrieveAttributes();
            // Called without ?. because power is created unconditionally in the constructor.
            power.retrieveAttributes();
            setFlame?.retrieveAttributes();
            fan?.retrieveAttributes();
            setFan?.retrieveAttributes();
            enableDisable?.retrieveAttributes();
            if (enableDisable != null)
            {
                // Rebuilds the page right away for the stored enabled or disabled state.
                enableDisableUI(enableDisable.State);
            }

            light1Level?.retrieveAttributes();
            light1OnOff?.retrieveAttributes();
            light2Level?.retrieveAttributes();
            light2OnOff?.retrieveAttributes();
            light3Level?.retrieveAttributes();
            light3OnOff?.retrieveAttributes();
            pilot?.retrieveAttributes();
            thermostat?.retrieveAttributes();
            setpoint?.retrieveAttributes();
            sleepTimer?.retrieveAttributes(sleepTimerLabel(_device.sleepTimer));
        }

        /// <summary>
        /// Declares the owner's base properties, marks the device available, then sets each
        /// slider's range before that control declares its properties.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke("establishProperties(" + _device.Name + ")");
                _owner.Base.establishPropertiesUI();
                _owner.Base.establishPropertiesMain();

                _owner.Properties[SOLNOTECProperty.available] = new SOLNOTECProperty<bool>(_owner, SOLNOTECProperty.available) { Value = true };

                enableDisable?.establishProperties();

                pinCode?.establishProperties();

                power?.establishProperties();

                setFlame?.setRange((long)_device.flame.min, (long)_device.flame.max, (long)_device.flame.step);
                setFlame?.establishProperties();
                fan?.establishProperties();
                setFan?.setRange((long)_device.fanSpeed.min, (long)_device.fanSpeed.max, (long)_device.fanSpeed.step);
                setFan?.establishProperties();

                // Light levels are shown as whole percents from 0 to 100, which matches update's
                // scaling of the device's level by 100.
                light1Level?.setRange(0, 100, 1);
                light1Level?.establishProperties();
                light1OnOff?.establishProperties();

                light2Level?.setRange(0, 100, 1);
                light2Level?.establishProperties();
                light2OnOff?.establishProperties();

                light3Level?.setRange(0, 100, 1);
                light3Level?.establishProperties();
                light3OnOff?.establishProperties();
                pilot?.establishProperties();
                thermostat?.establishProperties();
                // The setpoint range rounds the converted minimum up and the maximum down, so
                // every whole-number value stays inside the device's limits. For example,
                // converted limits of 60.8 and 84.2 give a range of 61 to 84.
                setpoint?.setRange(sleepTimerConvertedSetpoint(), sleepTimerConvertedSetpointMax(), 1);
                setpoint?.establishProperties();
                // Only sleep-timer options that fit the device's maximum are offered; see
                // sleepTimerOptionsMax.
                sleepTimer?.setAvailable(sleepTimerOptionsAvailable());
                sleepTimer?.establishProperties();

                textDisplay?.establishProperties();
            }
            catch (Exception e)
            {
                onException?.Invoke("establishProperties(" + _device.Name + ")", e);
            }
        }

        /// <summary>
        /// Registers the actions each existing control exposes, after beginActions opens the
        /// owner's action set.
        /// </summary>
        public void establishActions()
        {
            try
            {
                onConsole?.Invoke("establishActions(" + _device.Name + ")");

                _owner.beginActions();

                enableDisable?.establishActions();

                pinCode?.establishActions();
                power?.establishActions();
                setFlame?.establishActions();
                fan?.establishActions();
                setFan?.establishActions();

                light1Level?.establishActions();
                light1OnOff?.establishActions();
                light2Level?.establishActions();
                light2OnOff?.establishActions();
                light3Level?.establishActions();
                light3OnOff?.establishActions();
                pilot?.establishActions();
                thermostat?.establishActions();
                setpoint?.establishActions();
                sleepTimer?.establishActions();
            }
            catch (Exception e)
            {
                onException?.Invoke("establishActions(" + _device.Name + ")", e);
            }
        }
        /// <summary>
        /// Registers each control's events, then rebuilds the device-error events. Keys recorded by
        /// an earlier call are removed first, so calling this again leaves no stale error events
        /// behind.
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke("establishEvents(" + _device.Name + ")");

                _owner.beginEvents();

                enableDisable?.establishEvents();

                pinCode?.establishEvents();

                power.establishEvents();
                setFlame?.establishEvents();
                fan?.establishEvents();
                setFan?.establishEvents();

                light1Level?.establishEvents();
                light1OnOff?.establishEvents();
                light2Level?.establishEvents();
                light2OnOff?.establishEvents();
                light3Level?.establishEvents();
                light3OnOff?.establishEvents();
                pilot?.establishEvents();
                thermostat?.establishEvents();
                setpoint?.establishEvents();
                sleepTimer?.establishEvents();

                foreach (string name in _eventNames)
                {
                    SOLNOTECEvent.Remove(_owner, name);
                }
                _eventNames.Clear();
                // Error events exist only when events are enabled and the device declares error
                // names. Without them, updateDisplay finds no keys and triggers nothing.
                if (_settings.hasEvents && _device.errorNames.Count > 0)
                {
                    // Names that differ only in letter case are collapsed. The Contains check also
                    // skips a name whose eventKey equals one already added.
                    foreach (string name in _device.errorNames.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        string key = eventKey(name);
                        if (!_eventNames.Contains(key))
                        {
                            _owner.Events[key] = new SOLNOTECEvent(_owner, key, name, true);
                            _eventNames.Add(key);
                        }
                    }
                    // The cleared event is added after the per-error ones, so it exists only when
                    // at least one error event does.
                    _owner.Events[ceCleared] = new SOLNOTECEvent(_owner, ceCleared, "Device Errors Cleared", true);
                    _eventNames.Add(ceCleared);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("establishEvents(" + _device.Name + ")", e);
            }
        }

        /// <summary>
        /// Reads the device state once, then starts polling. Later state changes come through
        /// update.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke("handleInitialization(" + _device.Name + ")");

                _owner.updateState();
                _owner.startPolling();
            }
            catch (Exception e)
            {
                onException?.Invoke("handleInitialization(" + _device.Name + ")", e);
            }
        }


        /// <summary>
        /// Shows the full control page and the power feedback when state is true. When it is false,
        /// it shows the disabled page with the feedback text "No Link".
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke("enableDisableUI(" + _device.Name + ")");
            string uiEnable = state ? uiEnabled() : uiDisabled();
            string uiFeedback = state ? power.getFB() : "No Link";
            CPLLCSDKExtensionBase.showUI(_owner, uiEnable, state, uiFeedback, onConsole);
            onConsole?.Invoke("enableDisableUI() Action: " + uiEnable + "; End");
        }

        /// <summary>
        /// Builds the page as one concatenated string in display order. An absent control's
        /// ?.createUI yields null, which string concatenation treats as empty, so missing features
        /// simply drop out. The header depends on the home, room, click, tile-only and PIN
        /// settings.
        /// </summary>
        private string uiEnabled()
        {
            onConsole?.Invoke(string.Format("{0}uiEnabled({1}): {2}, {3}, {4}, {5}, {6}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, _settings.hasHome, _settings.hasRoom, _settings.hasClick, _settings.hasTileOnly, _settings.hasPin));

            string result = CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom, _settings.hasClick, _settings.hasTileOnly, _settings.hasPin);

            result +=
                CPLLCSDKUIX.uiPageBegin("fireplace", true)
                + pinCode?.createUI(15)
                + CPLLCSDKUIX.uiControlGroupBegin("fireplace", 12)
                + power?.createUI(15)
                + setFlame?.createUI(12)
                + fan?.createUI(15)
                + setFan?.createUI(12)
                + light1Level?.createUI(12)
                + light1OnOff?.createUI(12)
                + light2Level?.createUI(12)
                + light2OnOff?.createUI(12)
                + light3Level?.createUI(12)
                + light3OnOff?.createUI(12)
                + pilot?.createUI(12)
                + thermostat?.createUI(12)
                + setpoint?.createUI(12)
                + sleepTimer?.createUI(12)
                + textDisplay?.createUI(12)
                + CPLLCSDKUIX.uiControlGroupEnd(12)
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter();

            return result;
        }

        private string uiDisabled()
        {
            return CPLLCSDKExtensionBase.disabledUI(_settings, _device, onConsole, CPLLCSDKExtensionBase.consoleSymbol);
        }

        /// <summary>
        /// The display unit is decided by settings, which are given the device's own Celsius flag
        /// to choose from.
        /// </summary>
        private bool isCelsius()
        {
            return _settings.isCelsius(_device.isCelsius);
        }

        private string uiSuffix()
        {
            if (!isCelsius())
            {
                // HTML entity for the degree sign, because the suffix goes into UI markup and
                // format strings.
                return "&deg;F";
            }
            return "&deg;C";
        }

        /// <summary>
        /// Converts a value from the device's unit to the display unit. The arguments are the
        /// device flag, then the display flag.
        /// </summary>
        private double convertedFromCelsiusToDevice(double value)
        {
            return CPLLCSDKExtensionBase.convertTemperature(value, _device.isCelsius, isCelsius());
        }

        /// <summary>
        /// The reverse of convertedFromCelsiusToDevice: the same helper with the two unit flags
        /// swapped, turning a display-unit value back into the device's unit.
        /// </summary>
        private double convertedFromDeviceToCelsius(double value)
        {
            return CPLLCSDKExtensionBase.convertTemperature(value, isCelsius(), _device.isCelsius);
        }

        /// <summary>
        /// Despite its name, this is the setpoint's lower bound in display units, rounded up so the
        /// slider never goes below the device minimum.
        /// </summary>
        private long sleepTimerConvertedSetpoint()
        {
            return (long)Math.Ceiling(convertedFromCelsiusToDevice(_device.setpoint.min));
        }

        /// <summary>
        /// The setpoint's upper bound in display units, rounded down so the slider never exceeds
        /// the device maximum.
        /// </summary>
        private long sleepTimerConvertedSetpointMax()
        {
            return (long)Math.Floor(convertedFromCelsiusToDevice(_device.setpoint.max));
        }

        /// <summary>
        /// The labels allowed by the device's maximum, in the dictionary's enumeration order. "Off"
        /// is always included, because its 0 seconds passes the filter for any maximum.
        /// </summary>
        private List<string> sleepTimerOptionsAvailable()
        {
            return sleepTimerOptions
                .Where(sleepTimerOptionsMax)
                .Select(kv => kv.Key)
                .ToList();
        }

        /// <summary>
        /// Turns seconds into a drop-down label. Zero or a negative value gives "Off", and an exact
        /// match gives its label. Any other value, such as 1200 from a timer that is counting down,
        /// gives the last available option, for example "8:00" when there is no maximum. available
        /// is never empty because it always holds "Off".
        /// </summary>
        private string sleepTimerLabel(long value)
        {
            if (value <= 0)
            {
                return "Off";
            }

            List<string> available = sleepTimerOptionsAvailable();
            return
                sleepTimerOptions
                    .Where(kv => kv.Value == value)
                    .Select(kv => kv.Key)
                    .FirstOrDefault()
                ?? available.Last();
        }

        /// <summary>
        /// Builds the event id for an error name under the "ceError" prefix. establishEvents and
        /// updateDisplay both use it, so their keys match.
        /// </summary>
        private static string eventKey(string value)
        {
            return SOLNOTECEvent.id(ceError, value);
        }

        /// <summary>
        /// Copies pilot, thermostat, setpoint and sleep timer into their controls and rewrites the
        /// three text lines. It then compares the device's error list with the previous one to fire
        /// error events.
        /// </summary>
        private void updateDisplay()
        {
            onConsole?.Invoke(string.Format("{0}{1}({2}): {3}, {4}, {5}, {6}, {7}", CPLLCSDKExtensionBase.consoleSymbol, "updateDisplay", _device.Name, _device.pilot, _device.thermostatOn, _device.setpoint.value, _device.sleepTimer, _device.errors.Count));
            pilot?.setValue(_device.pilot);
            thermostat?.setValue(_device.thermostatOn);
            // The converted, rounded setpoint is clamped into the slider's range. For example, a
            // value that converts to 90 with a range of 61 to 84 is shown as 84.
            setpoint?.setValue(Math.Max(sleepTimerConvertedSetpoint(), Math.Min(sleepTimerConvertedSetpointMax(), (long)Math.Round(convertedFromCelsiusToDevice(_device.setpoint.value)))));
            sleepTimer?.setValue(sleepTimerLabel(_device.sleepTimer));

            List<string> nextErrors;

            if (textDisplay != null)
            {
                List<string> temp = new List<string>();
                if (_device.hasRoomTemp)
                {
                    temp.Add(string.Format("Room Temperature: {0}{1}", convertedFromCelsiusToDevice(_device.roomTemp), uiSuffix()));
                }

                if (_device.hasSleepTimer && _device.sleepTimer > 0)
                {
                    // Whole minutes remaining, rounded up by integer division. For example, 61
                    // seconds gives (61+59)/60 = 2, shown as "Timer: 2m", and 900 seconds gives
                    // 15.
                    temp.Add(string.Format("Timer: {0:0}m", (_device.sleepTimer + 59) / 60));
                }

                if (_device.errors.Count > 0)
                {
                    temp.Add(string.Join(" ", _device.errors));
                }

                // Lines fill from the top, and any unused ones are padded with empty strings so
                // setText always gets three. Without a room temperature, the timer appears on the
                // first line.
                while (temp.Count < 3)
                {
                    temp.Add(string.Empty);
                }

                textDisplay.setText("displayText", temp[0], temp[1], temp[2]);
            }

            nextErrors = _device.errors.ToList();

            // The first call, and any call while unlicensed, disabled or switched off, only
            // records a baseline. Errors present at startup or arising while suppressed never fire
            // an event later.
            if (lastErrors == null || !_owner.isLicensed || !_owner.isEnabled || !(enableDisable?.State ?? true))
            {
                lastErrors = nextErrors;
                return;
            }

            // Fires once for each error that is new compared with the last list, ignoring case.
            // For example, going from [A] to [A, B] fires only B's event. Errors without a
            // registered event are skipped.
            foreach (string error in nextErrors.Where(error => !lastErrors.Contains(error, StringComparer.OrdinalIgnoreCase)))
            {
                string key = eventKey(error);
                if (_owner.Events.ContainsKey(key))
                {
                    _owner.Events[key].Trigger();
                }
            }

            // Fires the cleared event only on a change from at least one error to none, not on
            // each poll while the list stays empty.
            if (lastErrors.Count > 0 && nextErrors.Count == 0 && _owner.Events.ContainsKey(ceCleared))
            {
                _owner.Events[ceCleared].Trigger();
            }

            lastErrors = nextErrors;
        }

        /// <summary>
        /// Called on each state update. It pushes every device value into its control, refreshes
        /// the text and error events, then refreshes the UI. The online state is set first, outside
        /// the try, from the license.
        /// </summary>
        public void update()
        {
            setOnline(_owner.isLicensed);
            try
            {
                onConsole?.Invoke(string.Format("update({0}): {1}, {2}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, _device.isOn));

                power?.setValue(_device.isOn);

                setFlame?.setValue((long)_device.flame.value);
                fan?.setValue(_device.fanIsOn);
                setFan?.setValue((long)_device.fanSpeed.value);

                // The device level is a fraction that is scaled to a whole percent. For example,
                // 0.456 becomes 46.
                light1Level?.setValue((long)Math.Round(_device.light.level * 100));
                light1OnOff?.setValue(_device.light.isOn);
                light2Level?.setValue((long)Math.Round(_device.upLight.level * 100));
                light2OnOff?.setValue(_device.upLight.isOn);
                light3Level?.setValue((long)Math.Round(_device.downLight.level * 100));
                light3OnOff?.setValue(_device.downLight.isOn);
                updateDisplay();

                updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke("update(" + _device.Name + ")", e);
            }
        }

        /// <summary>
        /// Sets the cover type and each control's initial UI state inside one batched property
        /// update, then marks the owner initialized. updateUI calls it again whenever that flag is
        /// false.
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke("updateUIInitialize(" + _device.Name + "): " + _settings.iconClose + ", " + _settings.uiClose);
            onConsole?.Invoke("updateUIInitialize(" + _device.Name + "): " + _settings.iconOpen + ", " + _settings.uiOpen);

            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)_owner.Properties["coverType"]).Value = _settings.coverType;

                enableDisable?.initializeUI();
                pinCode?.initializeUI();
                power?.initializeUI();
                setFlame?.initializeUI("flame");
                fan?.initializeUI();
                setFan?.initializeUI("fanSpeed");

                light1Level?.initializeUI("light1");
                light1OnOff?.initializeUI("light1");
                light2Level?.initializeUI("light2");
                light2OnOff?.initializeUI("light2");
                light3Level?.initializeUI("light3");
                light3OnOff?.initializeUI("light3");
                pilot?.initializeUI("pilot");
                thermostat?.initializeUI("thermostat");
                setpoint?.initializeUI("setpoint");
                sleepTimer?.initializeUI("sleepTimer");
                textDisplay?.initializeUI();

                updateDisplay();
            }
            _owner.isInitialized = true;
        }

        /// <summary>
        /// Does nothing while the owner has an error, is still initializing or is unlicensed.
        /// Otherwise it initializes once if needed and refreshes every control in one batched
        /// update.
        /// </summary>
        public void updateUI()
        {
            setOnline(_owner.isLicensed);
            try
            {
                onConsole?.Invoke(string.Format("{0}updateUI({1}): {2}, {3}, {4}, {5}, {6}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, _owner.Base._hasError, _owner.initializing, _owner.isLicensed, _owner.isEnabled, _device.isOn));

                if (_owner.Base._hasError || _owner.initializing || !_owner.isLicensed)
                {
                    return;
                }

                if (!_owner.isInitialized)
                {
                    updateUIInitialize();
                }

                onConsole?.Invoke("updateUI(" + _device.Name + ") CloseFB: " + _settings.uiCloseFeedback + ", " + _settings.uiOpenFeedback);

                using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    pinCode?.updateUI();
                    power?.updateUI();
                    setFlame?.updateUI();
                    fan?.updateUI();
                    setFan?.updateUI();

                    light1Level?.updateUI();
                    light1OnOff?.updateUI();
                    light2Level?.updateUI();
                    light2OnOff?.updateUI();
                    light3Level?.updateUI();
                    light3OnOff?.updateUI();
                    pilot?.updateUI();
                    thermostat?.updateUI();
                    setpoint?.updateUI();
                    sleepTimer?.updateUI();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("updateUI(" + _device.Name + ")", e);
            }
        }

        /// <summary>
        /// Runs when the PIN locks. It updates hasPin and, when neither close nor open buttons are
        /// configured, forces power to true before resetting the power control's UI.
        /// </summary>
        private void locked()
        {
            onConsole?.Invoke("locked(" + _device.Name + ")");
            _settings.hasPin = pinCode.hasPinCode;
            if (!_settings.hasClose && !_settings.hasOpen)
            {
                power.Value = true;
            }
            power?.resetUi();
        }
        /// <summary>
        /// Runs when the PIN unlocks. It saves the power label as the last feedback, updates
        /// hasPin, and sets power to false when no close or open buttons are configured.
        /// </summary>
        private void unLocked()
        {
            onConsole?.Invoke("unLocked(" + _device.Name + ")");
            ((SOLNOTECProperty<string>)_owner.Properties["lastFeedback"]).Value = power.getLabel();
            _settings.hasPin = pinCode.hasPinCode;
            if (!_settings.hasClose && !_settings.hasOpen)
            {
                power.Value = false;
            }
            power.resetUi();
        }

        private void extendCode()
        {
            pinCode?.timerExtend();
        }
        /// <summary>
        /// Writes state, feedback and last feedback together in one batch, so observers never see
        /// them out of step.
        /// </summary>
        private void toggleStateChange(string state, string label)
        {
            onConsole?.Invoke(string.Format("{0}toggleStateChange({1}): {2}, {3}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, _settings.isDevice, power.Value));
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)_owner.Properties["state"]).Value = state;
                ((SOLNOTECProperty<string>)_owner.Properties["feedback"]).Value = label;
                ((SOLNOTECProperty<string>)_owner.Properties["lastFeedback"]).Value = label;
            }
        }

        /// <summary>
        /// Control changes reach the device only when settings mark this as a real device.
        /// Otherwise the UI value changes and nothing is sent.
        /// </summary>
        private void deviceChange(bool val)
        {
            onConsole?.Invoke(string.Format("{0}deviceChange({1}): {2}, {3}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, val, _settings.isDevice));
            if (!_settings.isDevice)
            {
                return;
            }

            if (val)
            {
                _device.setOn();
            }
            else
            {
                _device.setOff();
            }
        }

        /// <summary>
        /// Sends the slider value to the device as is. The slider's range already limits it to the
        /// device's flame min and max.
        /// </summary>
        private void setFlameDeviceChange(long val)
        {
            onConsole?.Invoke(string.Format("{0}setFlameDeviceChange({1}): {2}, {3}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, val, _settings.isDevice));
            if (!_settings.isDevice)
            {
                return;
            }

            _device.setFlame(val);
        }

        /// <summary>
        /// Turns the fan on or off to match the fan relay; it is skipped unless settings mark a
        /// real device.
        /// </summary>
        private void fanDeviceChange(bool val)
        {
            onConsole?.Invoke(string.Format("{0}fanDeviceChange({1}): {2}, {3}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, val, _settings.isDevice));
            if (!_settings.isDevice)
            {
                return;
            }

            if (val)
            {
                _device.setFanOn();
            }
            else
            {
                _device.setFanOff();
            }
        }

        /// <summary>
        /// Sends the fan-speed slider value to the device unchanged; it is skipped unless settings
        /// mark a real device.
        /// </summary>
        private void setFanDeviceChange(long val)
        {
            onConsole?.Invoke(string.Format("{0}setFanDeviceChange({1}): {2}, {3}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, val, _settings.isDevice));
            if (!_settings.isDevice)
            {
                return;
            }

            _device.setFanSpeed(val);
        }

        /// <summary>
        /// Accessor handed to linkSubLight for the "light1" controls.
        /// </summary>
        private SOLNOTECSubLight lightFunction()
        {
            return _device.light;
        }

        /// <summary>
        /// Accessor handed to linkSubLight for the "light2" controls.
        /// </summary>
        private SOLNOTECSubLight upLightFunction()
        {
            return _device.upLight;
        }

        /// <summary>
        /// Accessor handed to linkSubLight for the "light3" controls.
        /// </summary>
        private SOLNOTECSubLight downLightFunction()
        {
            return _device.downLight;
        }

        /// <summary>
        /// Forwards the pilot switch to the device; it is skipped unless settings mark a real
        /// device.
        /// </summary>
        private void pilotDeviceChange(bool val)
        {
            onConsole?.Invoke(string.Format("{0}pilotDeviceChange({1}): {2}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, val));
            if (!_settings.isDevice)
            {
                return;
            }

            _device.setPilot(val);
        }

        /// <summary>
        /// Forwards the thermostat switch to the device; it is skipped unless settings mark a real
        /// device.
        /// </summary>
        private void thermostatDeviceChange(bool val)
        {
            onConsole?.Invoke(string.Format("{0}thermostatDeviceChange({1}): {2}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, val));
            if (!_settings.isDevice)
            {
                return;
            }

            _device.setThermostat(val);
        }

        /// <summary>
        /// Converts the whole-number display value back to the device's unit and rounds it to one
        /// decimal. For example, a converted 21.666 is sent as 21.7.
        /// </summary>
        private void setpointDeviceChange(long val)
        {
            onConsole?.Invoke(string.Format("{0}setpointDeviceChange({1}): {2}, {3}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, val, _settings.isDevice));
            if (!_settings.isDevice)
            {
                return;
            }

            _device.setSetpoint(Math.Round(convertedFromDeviceToCelsius(val), 1));
        }

        /// <summary>
        /// Turns the chosen label back into seconds. A null or unknown label sends 0, the same as
        /// "Off".
        /// </summary>
        private void sleepTimerDeviceChange(string val)
        {
            onConsole?.Invoke(string.Format("{0}sleepTimerDeviceChange({1}): {2}, {3}", CPLLCSDKExtensionBase.consoleSymbol, _device.Name, _settings.isDevice, val));
            if (!_settings.isDevice)
            {
                return;
            }

            _device.setSleepTimer(
                sleepTimerOptions.TryGetValue(val ?? string.Empty, out long seconds)
                    ? seconds
                    : 0);
        }

        /// <summary>
        /// A device maximum of zero or less means no limit. Otherwise an option is kept only if it
        /// is no longer than the maximum; for example, 7200 keeps Off through 2:00.
        /// </summary>
        private bool sleepTimerOptionsMax(KeyValuePair<string, long> kv)
        {
            return _device.sleepTimerMax <= 0 || kv.Value <= _device.sleepTimerMax;
        }
    }
}
