/*
 * Turns one sensor device's readings into tiles, a detail page, program properties and change
 * events for a building-control program. The constructor builds the UI parts from the owner's
 * settings. Link wires console and exception callbacks into them and pushes the first UI state.
 * The host then calls establishAttributes, RetrieveAttributes, establishProperties,
 * establishActions and establishEvents. After that, update refreshes properties, the tile, the
 * detail lines and events from the device. Temperature, water and gas values are converted
 * according to the stored tempScale before they are shown or stored. Enable/disable state and
 * availability gate what is shown and whether energy can be reset.
 */
namespace SOLNOTEC.SDK.Device {
    using SOLNOTEC.Extension;
    using SOLNOTEC.SDK.Device.Manager;
    using SOLNOTEC.SDK.Extension;
    using SOLNOTEC.BaseClass;
    using System.Collections.Generic;

    using System;
    using System.Linq;
    using Crestron.DeviceDrivers.SDK;
    using Crestron.DeviceDrivers.SDK.EntityModel;

    using static SOLNOTEC.SDK.Extension.CPLLCSDKUIElement;

    public partial class CPLLCSDKDeviceSensorReadings : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable {

        // * * * * * NEW PROPERTIES * * * * *

        // sensor temperature
        public const string stTemperature = "stSensorTemperature";

        // sensor humidity
        public const string stHumidity = "stSensorHumidity";

        // sensor state
        public const string stState       = "stSensorState";
        public const string ceStateOn     = "ceSensorStateOn";
        public const string ceStateOff    = "ceSensorStateOff";

        // sensor power
        public const string ioPowerRunning = "powerRunning";
        public const string cePowerAbove   = "ceSensorPowerAboveRunning";
        public const string cePowerBelow   = "ceSensorPowerBelowRunning";

        // sensor co2
        public const string ioCo2High  = "co2High";
        public const string ceCo2Above = "ceSensorCo2AboveHigh";
        public const string ceCo2Below = "ceSensorCo2BelowHigh";

        // sensor radon
        public const string ioRadonHigh  = "radonHigh";
        public const string ceRadonAbove = "ceSensorRadonAboveHigh";
        public const string ceRadonBelow = "ceSensorRadonBelowHigh";

        // sensor pm25
        public const string ioPm25High  = "pm25High";
        public const string cePm25Above = "ceSensorPm25AboveHigh";
        public const string cePm25Below = "ceSensorPm25BelowHigh";

        // sensor flow
        public const string ioFlowRunning = "flowRunning";
        public const string ceFlowAbove   = "ceSensorFlowAboveRunning";
        public const string ceFlowBelow   = "ceSensorFlowBelowRunning";

        // sensor water usage
        public const string ioUsageHigh  = "usageHigh";
        public const string ceUsageAbove = "ceSensorUsageAboveHigh";
        public const string ceUsageBelow = "ceSensorUsageBelowHigh";
        public const string stFlowRate   = "stSensorFlowRate";
        public const string stUsageToday = "stSensorUsageToday";
        public const string stGasToday   = "stSensorGasToday";

        // * * * * * CLASS PROPERTIES * * * * *
        List<SensorReading>                   luiReadings;
        Action<string>                        solnotecConsole;
        public Action<string, Exception>      onException;
        public Action                         addAttributes;
        SOLNOTECSensorKind                       sensorKind;

        SOLNOTECSensorDevice                     solnotecEntity;
        ICPLLCOwner                           solnotecOwner;
        CPLLCSDKDeviceSettings                deviceSettings;
        string                                imageState;
        string                                defaultState;
        CPLLCSDKExtensionUIScreen             uiScreen;
        CPLLCSDKExtensionUIEnableDisable      uiEnableDisable;
        CPLLCSDKExtensionUIPinCode            uiPinCode;
        CPLLCSDKExtensionUITextList           uiDetails;
        CPLLCSDKExtensionUIButton             uiButton;
        SOLNOTECChangeEvent                      eventSensorState;
        CPLLCSDKDeviceSensorReadingUIStatusMessage uiStatus;

        #region CPLLCSDKRequestDeviceSensorReading constructor

        /// <summary>
        /// Copies the owner's settings and keeps the trimmed uiTitle and coverType as the fallback
        /// title and cover label for retrieveCoverUI. The enable/disable part is created only when
        /// the settings ask for it. The reset button is created only when the device has a power
        /// meter that reports canResetEnergy, so uiButton stays null otherwise. Any failure goes to
        /// onException if one is set.
        /// </summary>
        public CPLLCSDKDeviceSensorReadings(ICPLLCOwner   owner,
                                            SOLNOTECSensorDevice device,
                                           SOLNOTECSensorKind   kind = SOLNOTECSensorKind.none) {

            try {

                solnotecEntity      = device;
                solnotecOwner       = owner;
                deviceSettings   = owner.Settings;
                imageState       = deviceSettings.uiTitle?.Trim();
                defaultState     = deviceSettings.coverType?.Trim();
                setKind(kind);

                // The other members test uiEnableDisable for null and treat a missing one as
                // enabled, through the pattern uiEnDis?.State ?? true.
                if (deviceSettings.hasEnableDisable)
                    uiEnableDisable = new CPLLCSDKExtensionUIEnableDisable(solnotecOwner, enDue, 0);

                uiScreen   = new CPLLCSDKExtensionUIScreen(solnotecOwner, solnotecEntity, deviceSettings, 10);
                uiPinCode  = new CPLLCSDKExtensionUIPinCode(solnotecOwner, solnotecEntity, deviceSettings, 20);
                uiDetails  = new CPLLCSDKExtensionUITextList(solnotecOwner, he, 100, 40, false, false);
                uiStatus   = new CPLLCSDKDeviceSensorReadingUIStatusMessage(solnotecOwner, solnotecEntity);

                // sensorButton, Link and update all test uiResetButton for null, so a device
                // without a resettable meter gets no button markup and no button wiring.
                if (solnotecEntity.powerMeter != null && solnotecEntity.powerMeter.canResetEnergy)
                    uiButton = CPLLCSDKExtensionUIButton.command(solnotecOwner, 30, rs, co + cr);

            }
            catch (Exception ex) {
                onException?.Invoke(cm + solnotecEntity?.Name + ee, ex);
            }
        }

        public Action<string> onConsole {
            // The stored console callback is handed out only while the owner is testing, or while
            // there is no owner. In any other case callers get null, and onConsole?.Invoke does
            // nothing.
            get { return (solnotecOwner?.isTesting ?? true) ? solnotecConsole : null;  }
            set { solnotecConsole = value; }
        }

        public SOLNOTECSensorKind Kind => sensorKind;
        void setKind(SOLNOTECSensorKind kind) => sensorKind = kind;

        /// <summary>
        /// A Kind other than none means the sensor also acts as an on/off cover. That turns on the
        /// open/close labels, the stState property and the state change events.
        /// </summary>
        bool hasCoverType() => Kind != SOLNOTECSensorKind.none;

        #endregion

        #region Class Properties

        internal SOLNOTECSensorDevice    solnotecDevice   { get { return solnotecEntity; }   set { solnotecEntity    = value; } }
        internal ICPLLCOwner          solnotecProgram  { get { return solnotecOwner; }    set { solnotecOwner     = value; } }
        internal CPLLCSDKDeviceSettings solnotecSettings { get { return deviceSettings; } set { deviceSettings = value; } } 

        string                        psImageState  { get { return imageState; }    set { imageState     = value; } }
        string                        psDefaultState{ get { return defaultState; }  set { defaultState   = value; } }
        CPLLCSDKExtensionUIScreen     uiScreenCover { get { return uiScreen; }      set { uiScreen       = value; } }
        CPLLCSDKExtensionUIEnableDisable uiEnDis    { get { return uiEnableDisable; } set { uiEnableDisable = value; } }
        CPLLCSDKExtensionUIPinCode    uiPinNumber   { get { return uiPinCode; }     set { uiPinCode      = value; } }
        CPLLCSDKExtensionUITextList   uiDetailList  { get { return uiDetails; }     set { uiDetails      = value; } }
        CPLLCSDKExtensionUIButton     uiResetButton { get { return uiButton; }      set { uiButton       = value; } }
        SOLNOTECChangeEvent              sEventState   { get { return eventSensorState; }   set { eventSensorState    = value; } }
        CPLLCSDKDeviceSensorReadingUIStatusMessage     uiConnectStatus { get { return uiStatus; }      set { uiStatus       = value; } }

        #endregion

        #region Class dispose

        /// <summary>
        /// Disposes each UI part that this object created. The null-conditional calls cover the
        /// enable/disable part and the button, which may never have been built.
        /// </summary>
        public void Dispose() {
            uiEnDis?.Dispose();
            uiScreenCover?.Dispose();
            uiPinNumber?.Dispose();
            uiDetailList?.Dispose();
            uiResetButton?.Dispose();
        }

        #endregion

        #region SetSensor Functions

        #region SetSensor Link

        /// <summary>
        /// Consoles and exception handlers must be attached before updateUIInitialize and updateUI
        /// run, so that their output and failures are reported. Pressing the reset button is routed
        /// to resetEnergyButtonPressed.
        /// </summary>
        public void Link() {

            try {

                onConsole?.Invoke(cln(cm, solnotecEntity.Name, solnotecSettings.isTesting, Kind));
                CPLLCSDKExtensionBase.linkEnableDisable(solnotecOwner, 
                                          uiEnDis, solnotecEntity, enableDisableUI, solnotecConsole, onException, cm);

                uiScreenCover.onConsole = solnotecConsole; uiScreenCover.onException += onException;

                uiDetailList.onConsole = solnotecConsole; 
                uiDetailList.onException = onException;
                uiDetailList.Link(solnotecSettings.isTesting); 

                uiConnectStatus.setConsole(solnotecConsole);
                uiConnectStatus.onException = onException;

                if (uiResetButton != null) {
                    uiResetButton.onConsole = solnotecConsole;
                    uiResetButton.onException += onException;
                    uiResetButton.onButtonPressed = resetEnergyButtonPressed;
                }

                CPLLCSDKExtensionBase.linkPinCode(solnotecOwner, 
                                             uiPinNumber, solnotecSettings, solnotecEntity, solnotecConsole, onException, cm);
                // Initialization comes first, so that updateUI finds isInitialized set and goes
                // straight to the pin and property refresh.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception ex) {
                onException?.Invoke(cm + solnotecEntity.Name + elk, ex);
            }
        }

        /// <summary>
        /// The enable/disable property becomes true only when the license is valid and the device
        /// is available. For example, a licensed but unavailable device gets false.
        /// </summary>
        public void licenseStateChanged(bool state) {
            onConsole?.Invoke(cln(cm, solnotecEntity.Name, state));
            ((SOLNOTECProperty<bool>)solnotecProgram.Properties[diEnableDisable]).Value = state && solnotecEntity.isAvailable;
        }

        #endregion

        #region SetSensor Initialize

        /// <summary>
        /// All attributes are added between beginExtension and endExtension, and the function
        /// passed in is handed to endExtension. Cover open/close controls are offered only for a
        /// cover kind; a plain sensor gets a single open control. A scale choice under key t7f is
        /// added when any temperature, pressure, water or gas value exists, and RetrieveAttributes
        /// reads that key back.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {

            try {
                onConsole?.Invoke(cln(cm, solnotecEntity.Name, solnotecOwner.isTesting));
                solnotecOwner.beginExtension(true, false);
                uiScreenCover.establishAttributes();
                uiPinNumber.establishAttributes();

                if (uiEnDis != null)
                    uiEnDis.establishAttributes();

                if (solnotecSettings.hasUi && solnotecSettings.promptFields) {
                    solnotecOwner.Configuration.addControlsTitle(solnotecSettings.uiTitle);
                    if (hasCoverType()) {
                        solnotecOwner.Configuration.addControlsClose
                          (solnotecSettings.iconClose, 
                           solnotecSettings.textClose, solnotecSettings.uiClose, solnotecSettings.uiCloseFeedback);
                        solnotecOwner.Configuration.addControlsOpen
                         (solnotecSettings.iconOpen, 
                          solnotecSettings.textOpen, solnotecSettings.uiOpen, solnotecSettings.uiOpenFeedback);
                    }
                    else
                        solnotecOwner.Configuration.addControlsOpen(solnotecSettings.iconOpen, cr, string.Empty, string.Empty);
                }

                if (solnotecEntity.hasTemperature || 
                              solnotecEntity.hasPressure || hasSolnotecWater() || hasGas())
                    solnotecOwner.Configuration.addTempScale(false, t7f);

                CPLLCSDKDeviceUIReading.establishAttributes(solnotecOwner, unit, onConsole);

                // The optional addAttributes hook runs before endExtension, so any attributes it
                // adds become part of the same extension.
                if (addAttributes != null)
                    addAttributes();

                solnotecOwner.endExtension(func);
            }
            catch (Exception ex) {
                onException?.Invoke(cm + solnotecEntity.Name + elj, ex);
            }
        }

        #endregion

        #region SetSensor retrieve
        /// <summary>
        /// The pin attributes are read first, because hasPin must be set before enableDisableUI
        /// builds the page header from it. tempScale is read before update runs, since the water,
        /// gas and pressure conversions compare it with t7k and t7f. Resetting the state event
        /// clears its previous value before update pushes a fresh one.
        /// </summary>
        public void RetrieveAttributes() {

            onConsole?.Invoke(cm + solnotecEntity.Name + elm);

            uiPinNumber?.retrieveAttributes();
            solnotecSettings.hasPin = uiPinNumber?.hasPinCode ?? false;
            uiScreenCover?.retrieveAttributes();

            uiEnDis?.retrieveAttributes();

            enableDisableUI(uiEnDis?.State ?? true);
            if (solnotecSettings.hasUi && solnotecSettings.promptFields)
                retrieveCoverUI();

            solnotecSettings.tempScale = solnotecOwner.Configuration.getString(tempScaleKey);
            CPLLCSDKDeviceUIReading.retrieveAttributes(solnotecOwner, unit, onConsole);

            sEventState?.Reset();

            var luiCurrentReadings = unit;

            onConsole?.Invoke(cm + solnotecDevice.Name + rau + solnotecSettings.tempScale + co +
                              string.Join(co, luiCurrentReadings.Select(
                                  uiReading => uiReading.DetailText()).ToArray()));
            update();
        }

        /// <summary>
        /// The configured title replaces the stored one unless it is empty or equal to the default
        /// cover label. For example, a title equal to defaultState falls back to imageState. For a
        /// non-cover kind, only the open icon is read before returning.
        /// </summary>
        void retrieveCoverUI() {
            onConsole?.Invoke(cm + solnotecEntity.Name + rat);
            string title = solnotecOwner.Configuration.getString(vt)?.Trim();
            solnotecSettings.uiTitle  = (string.IsNullOrEmpty(title) || title == defaultState) ? imageState : title;
            solnotecSettings.coverType = defaultState;

            solnotecSettings.iconOpen  = getString($"{t6f}{Open}{Icon}",         solnotecSettings.iconOpen);
            if (!hasCoverType()) 
                return;
            solnotecSettings.uiOpen         = getString($"{yk}{Open}{Label}",        solnotecSettings.uiOpen);
            solnotecSettings.uiOpenFeedback = getString($"{yk}{Open}{Feedback}", solnotecSettings.uiOpenFeedback);
            solnotecSettings.iconClose          = getString($"{t6f}{Close}{Icon}",          solnotecSettings.iconClose);
            solnotecSettings.uiClose            = getString($"{yk}{Close}{Label}",        solnotecSettings.uiClose);
            solnotecSettings.uiCloseFeedback    = getString($"{yk}{Close}{Feedback}", solnotecSettings.uiCloseFeedback);
        }

        /// <summary>
        /// A blank or whitespace value keeps the current setting, so a field the user left empty
        /// does not wipe an existing label or icon.
        /// </summary>
        string getString(string name, string current) {
            onConsole?.Invoke(cm + solnotecEntity.Name + ja + name);
            string value = solnotecOwner.Configuration.getString(name);
            return string.IsNullOrWhiteSpace(value) ? current : value.Trim();
        }

        #endregion

        #region SetSensor Properties

        // list of all ui fields that get attached to the ui
        List<SensorReading> unit => luiReadings ?? (luiReadings =
            new List<SensorReading> {
            new SensorReading {
                Kind          = tn,
                Title         = to,
                Key           = tp,
                Available     = () => solnotecEntity.hasTemperature,
                Active        = () => solnotecEntity.temperatureReported,
                UI            = () => convertTemp(solnotecEntity.temperature), 
                getText       = td,
                getIcon       = tc,
                eventAbove    = string.Empty,
                eventBelow    = string.Empty,
           },
           new SensorReading {
               Kind          = tg, 
               Title         = th,
               Key           = tj,
               Available     = () => solnotecEntity.hasTemperature,
               Active        = () => solnotecEntity.temperatureReported,
               UI            = () => convertTemp(solnotecEntity.temperature),
               isInverted    = true,
               getText       = te,
               getIcon       = tf,
               eventAbove    = string.Empty,
               eventBelow    = string.Empty,
            },
            new SensorReading {
                Kind         = ti,
                Title        = tk,
                Key          = tm,
                Available    = () => solnotecEntity.hasHumidity,
                Active       = () => solnotecEntity.humidityReported,
                UI           = () => solnotecEntity.humidity,
                getText      = tl,
                getIcon      = ta,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
            new SensorReading {
                Kind         = tb,
                Title        = tr,
                Key          = tt,
                Available    = () => solnotecEntity.hasHumidity,
                Active       = () => solnotecEntity.humidityReported,
                UI           = () => solnotecEntity.humidity,
                isInverted   = true,
                getText      = ts,
                getIcon      = to,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
            new SensorReading {
                Kind         = tu,
                Title        = tw,
                Key          = ty,
                Available    = () => solnotecEntity.powerMeter != null && solnotecEntity.powerMeter.hasPower,
                Active       = () => solnotecEntity.powerMeter.powerReported,
                UI           = () => solnotecEntity.powerMeter.power,
                getText      = tv,
                getIcon      = ta,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
            new SensorReading {
                Kind         = u1,
                Title        = u3,
                Key          = u5,
                Available    = () => solnotecEntity.airQuality != null && solnotecEntity.airQuality.hasCarbonDioxide,
                Active       = () => solnotecEntity.airQuality.carbonDioxideReported,
                UI           = () => solnotecEntity.airQuality.carbonDioxide,
                getText      = u2,
                getIcon      = u4,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
            new SensorReading {
                Kind         = ue,
                Title        = ug,
                Key          = uh,
                Available    = () => solnotecEntity.airQuality != null && solnotecEntity.airQuality.hasRadon,
                Active       = () => solnotecEntity.airQuality.radonReported,
                UI           = () => solnotecEntity.airQuality.radon,
                getText      = uf,
                getIcon      = u4,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
            new SensorReading {
                Kind         = u6,
                Title        = u8,
                Key          = u9,
                Available    = () => solnotecEntity.airQuality != null && solnotecEntity.airQuality.hasPm2p5,
                Active       = () => solnotecEntity.airQuality.pm2p5Reported,
                UI           = () => solnotecEntity.airQuality.pm2p5,
                getText      = un,
                getIcon      = u4,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
            new SensorReading {
                Kind         = up,
                Title        = ur,
                Key          = ut,
                Available    = () => solnotecEntity.waterMeter != null && solnotecEntity.waterMeter.hasFlowRate,
                Active       = () => solnotecEntity.waterMeter.flowRateReported,
                UI           = () => convertWater(solnotecEntity.waterMeter.flowRate),
                getText      = uq,
                getIcon      = u4,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
            new SensorReading {
                Kind         = uu,
                Title        = uw,
                Key          = uy,
                Available    = () => solnotecEntity.waterMeter != null && solnotecEntity.waterMeter.hasUsageToday,
                Active       = () => solnotecEntity.waterMeter.usageTodayReported,
                UI           = () => convertWater(solnotecEntity.waterMeter.usageToday),
                getText      = uv,
                getIcon      = u4,
                eventAbove   = string.Empty,
                eventBelow   = string.Empty,
            },
        });

        /// <summary>
        /// The enable/disable property is registered as a bool that starts true. Reading properties
        /// are registered only for values the device has. Their first values are converted and
        /// rounded the same way update does it: temperature to 1 decimal, flow to 2, water usage to
        /// 1 and gas to 2. The cover state property is added only for a cover kind.
        /// </summary>
        public void establishProperties() {
            try {
                onConsole?.Invoke(cm + solnotecEntity.Name + cel);
                solnotecProgram.Base.establishPropertiesUI();
                solnotecProgram.Base.establishPropertiesMain();

                solnotecProgram.Properties[diEnableDisable] =
                        new SOLNOTECProperty<bool>(solnotecProgram, diEnableDisable, null, null, null, null,
                                                false, true, false, null, null, null, null, null) { Value = true };

                if (uiEnDis != null)
                    uiEnDis.establishProperties();

                uiPinNumber?.establishProperties();

                uiDetailList.establishProperties();
                if (uiResetButton != null)
                    uiResetButton.establishProperties();

                if (solnotecEntity.hasTemperature) {
                    establishProperty(stTemperature, tlm, current_temperature);
                }
                if (solnotecEntity.hasHumidity) {
                    establishProperty(stHumidity, tls, solnotecEntity.humidity);
                }
                if (hasflow) {
                    establishProperty(stFlowRate, waterFlowRateTile,
                                      Math.Round(convertWater(solnotecEntity.waterMeter.flowRate), 2));
                }
                if (hasUsage) {
                    establishProperty(stUsageToday, waterUsageTodayTile,
                                      Math.Round(convertWater(solnotecEntity.waterMeter.usageToday), 1));
                }
                if (hasGasUsage()) {
                    establishProperty(stGasToday, waterGasUsageTodayTile,
                                      Math.Round(convertGas(solnotecEntity.gasMeter.usageToday), 2));
                }
                if (hasCoverType()) {
                    establishProperty(stState,
                                      CPLLCSDKExtensionUIBase.friendlyName(solnotecSettings.coverType, tp), solnotecEntity.isOn);
                }

                uiConnectStatus.establishProperties();

            }
            catch (Exception ex) {
                onException?.Invoke(cm + solnotecEntity.Name + cel, ex);
            }
        }

        /// <summary>
        /// A key that is already registered is left as it is, so a second call cannot replace an
        /// existing property or its value.
        /// </summary>
        void establishProperty<T>(string key, string title, T value) {
            onConsole?.Invoke($"{cm}{solnotecEntity.Name} EstablishProperty key: {key} title: {title}");
            if (solnotecProgram.Properties.ContainsKey(key)) return;
            solnotecProgram.Properties[key] =
                new SOLNOTECProperty<T>(solnotecProgram, key, null, null, null, null,
                                     true, false, false, null, null, null, null, title) { Value = value };
        }

        /// <summary>
        /// Keys that were never registered are ignored, so update can call this for any reading.
        /// The new value is written only when it differs. For example, a stored 21.5 and a new 21.5
        /// leave the property untouched.
        /// </summary>
        void updateProperty<T>(string key, T value) {

            onConsole?.Invoke(cln(cm,solnotecEntity.Name, key,  value));
            if (!solnotecProgram.Properties.ContainsKey(key))
                return;

            var property = (SOLNOTECProperty<T>) solnotecProgram.Properties[key];
            if (!EqualityComparer<T>.Default.Equals(property.Value, value))
                property.Value = value;
        }

        #endregion

        #region SetSensor Actions

        /** <summary>
           Establish all the SIMPL#Pro Actions for Devicer
         </summary>**/
        public void establishActions() {
            onConsole?.Invoke($"{cm}{solnotecEntity.Name} EstablishActions");
            uiEnDis?.establishActions();
            uiPinNumber?.establishActions();
            uiResetButton?.establishActions();
        }

        /// <summary>
        /// Extends the pin timer before resetting, so that a pin-protected page stays open while
        /// the button is in use.
        /// </summary>
        void resetEnergyButtonPressed() {
            onConsole?.Invoke($"{cm}{solnotecEntity.Name} ResetEnergyButtonPressed");
            uiPinNumber?.timerExtend();
            resetEnergy();
        }

        /// <summary>
        /// Does nothing when the device is disabled or unavailable. It prefers the power meter's
        /// own onResetEnergy callback and otherwise calls setResetEnergy on the device. A failure
        /// in either call is reported through onException.
        /// </summary>
        void resetEnergy() {
            onConsole?.Invoke(cln(cm, solnotecEntity.Name, uiEnDis?.State ?? true, solnotecEntity.isAvailable));
            if (!(uiEnDis?.State ?? true) || !solnotecEntity.isAvailable)
                return;

            try {
                SOLNOTECPowerMeter temp = solnotecEntity.powerMeter;
                if (temp != null && temp.onResetEnergy != null) {
                    temp.onResetEnergy();
                }
                else {
                    solnotecEntity.setResetEnergy();
                }
            }
            catch (Exception ex) {
                onException?.Invoke(cm + solnotecEntity.Name + lr, ex);
            }
        }

        #endregion

        #region SetSensor Events

        /// <summary>
        /// The ls and lt events are removed and sEventState is cleared first, so calling this again
        /// does not leave the earlier events in place. The license icon shows whether events are
        /// enabled. Without hasEvents, the method returns before any change events are created.
        /// </summary>
        public void establishEvents() {

            try {
                onConsole?.Invoke(cm + solnotecEntity.Name + elp);

                uiEnDis?.establishEvents();
                uiPinNumber?.establishEvents();
                uiResetButton?.establishEvents();

                SOLNOTECEvent.Remove(solnotecOwner, ls);
                SOLNOTECEvent.Remove(solnotecOwner, lt);

                sEventState = null;

                CPLLCSDKDeviceUIReading.establishEvents(solnotecOwner, unit, onConsole);
                uiConnectStatus.SetLicenseIcon(solnotecSettings.hasEvents);

                if (!solnotecSettings.hasEvents) return;
                // For a cover kind, one change event pair is built. Key ls carries the cover label
                // with the close feedback text, and key lt carries it with the open feedback text.
                if (hasCoverType())
                    sEventState = establishEventText(ls,
                       $"{solnotecSettings.coverType}{eq}{coverTileFeedback()}",
                       lt, $"{solnotecSettings.coverType}{eq}{coverTileFeedbackOpen()}");

                CPLLCSDKDeviceUIReading.establishEvents(unit, establishEventText, onConsole);
            }
            catch (Exception ex) {
                onException?.Invoke(cm + solnotecEntity.Name + elp, ex);
            }
        }

        /// <summary>
        /// Hands the owner, both keys, both texts and the console and exception callbacks to
        /// SOLNOTECChangeEvent.create.
        /// </summary>
        SOLNOTECChangeEvent establishEventText(string key, string textForBooleanTrue, string key2, string textForBooleanFalse) {
            return SOLNOTECChangeEvent.create(solnotecOwner, key, textForBooleanTrue, key2, textForBooleanFalse, solnotecConsole, onException);
        }

            string coverTileFeedback() => cleanString(solnotecSettings.uiCloseFeedback, solnotecSettings.textClose);
            string coverTileFeedbackOpen() => cleanString(solnotecSettings.uiOpenFeedback, solnotecSettings.textOpen);
            /// <summary>
            /// Prefers the cleaned, trimmed feedback text and falls back to the cleaned fallback
            /// value. For example, a null uiCloseFeedback with textClose set yields the cleaned
            /// textClose. Null inputs are treated as empty strings.
            /// </summary>
            static string cleanString(string teFeedback, string value) {
                string key = CPLLCSDKUIX.cleanIt(teFeedback ?? string.Empty).Trim();
                return key.Length > 0 ? key : CPLLCSDKUIX.cleanIt(value ?? string.Empty).Trim();
            }

        #endregion

        #region SetSensor Updates

        /** <summary>
           Called after Link to init all feedbacks
           </summary>**/
        public void handleInitialization() {
            onConsole?.Invoke(cm + solnotecEntity.Name + ele);
            update();
        }

        /** <summary>
           Hide and show UI
           </summary>**/
        public void enableDisableUI(bool state) {
            onConsole?.Invoke(cln(cm, solnotecEntity.Name, state));
            CPLLCSDKExtensionBase.showUI(solnotecOwner, state ? displayUI() : disabledUI(), state, onConsole);
            updateTile(state);
        }

        /// <summary>
        /// Builds the page by joining markup strings in this order: header, page start, pin
        /// section, reset button group, detail list, page end, footer. When uiPinNumber is null its
        /// part adds nothing to the result.
        /// </summary>
        string displayUI() {
            onConsole?.Invoke(cln(cm, solnotecEntity.Name,
                                  solnotecSettings.hasHome, solnotecSettings.hasRoom,
                                  solnotecSettings.hasTileOnly, solnotecSettings.hasPin));
            return CPLLCSDKUIX.uiHeader(solnotecSettings.hasHome, solnotecSettings.hasRoom, false,
                                    solnotecSettings.hasTileOnly, solnotecSettings.hasPin) +
                   CPLLCSDKUIX.uiPageBegin(cr, true) +
                   uiPinNumber?.createUI(15) +
                   sensorButton() +
                   uiDetailList.createUI(12) +
                   CPLLCSDKUIX.uiPageEnd() +
                   CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Returns an empty string when there is no reset button, which leaves no control group in
        /// the page.
        /// </summary>
        string sensorButton() {
            onConsole?.Invoke(cln(cm, solnotecEntity.Name, uiResetButton != null));
            return uiResetButton == null ? string.Empty :
                   CPLLCSDKUIX.uiControlGroupBegin(t8b, 12) +
                   CPLLCSDKUIX.uiButtonGroupBegin(15) +
                   uiResetButton.createUI(18) +
                   CPLLCSDKUIX.uiButtonGroupEnd(15) +
                   CPLLCSDKUIX.uiControlGroupEnd(12);
        }

        string disabledUI() =>CPLLCSDKExtensionBase.disabledUI(solnotecSettings, solnotecEntity, onConsole, cm);

        /// <summary>
        /// A disabled sensor shows ax as its text. When the sensor is an on cover it shows the
        /// close icon; in any other case it shows the open icon.
        /// </summary>
        void updateTile(bool state) {
            var tileText = (state ? activeTile() : ax); 
            var tileIcon = hasCoverType() && solnotecEntity.isOn ? solnotecSettings.iconClose : solnotecSettings.iconOpen;
            onConsole?.Invoke(cm + solnotecEntity.Name + ku + tileIcon + co + tileText);
            CPLLCSDKExtensionBase.showTile(solnotecOwner, tileIcon, solnotecSettings.uiTitle, tileText, onConsole);
        }

        /// <summary>
        /// An unavailable device shows dp. Otherwise the tile lists the reported temperature and
        /// humidity, or noReadingText when neither is reported, and a cover kind puts its open or
        /// closed feedback first. Blank entries are dropped and the rest are joined with co. For
        /// example, 20 and 45 give the formatted temperature, then co, then "humidity: 45%".
        /// </summary>
        string activeTile() {

            if (!solnotecEntity.isAvailable) 
                return dp;

            var luiFields = new List<string>();
            if (solnotecEntity.hasTemperature && solnotecEntity.temperatureReported)
                luiFields.Add(formatted(solnotecEntity.temperature));

            if (solnotecEntity.hasHumidity && solnotecEntity.humidityReported)
                luiFields.Add($"humidity: {solnotecEntity.humidity}%");

            if (luiFields.Count == 0)
                luiFields.Add(noReadingText());

            if (hasCoverType())
                luiFields.Insert(0, solnotecEntity.isOn? coverTileFeedback() : coverTileFeedbackOpen());

            return string.Join(co, luiFields.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        bool tempScaleCelsius => solnotecSettings.isCelsius(solnotecEntity.isCelsius);

        /// <summary>
        /// Converts the value to the display scale and appends the degree mark and cb or ce,
        /// depending on the scale.
        /// </summary>
        string formatted(double temp) => $"{convertTemp(temp)}ยบ {(tempScaleCelsius ? cb : ce)}";

        /// <summary>
        /// The source scale comes from the device's isCelsius flag and the target from
        /// tempScaleCelsius.
        /// </summary>
        double convertTemp(double temp) =>
             CPLLCSDKExtensionBase.convertTemperature(temp, solnotecEntity.isCelsius, tempScaleCelsius);

        // round
        double current_temperature => Math.Round(convertTemp(solnotecEntity.temperature), 1);
        // pressure
        string current_pressure {
            // Gives a bare number only when the unit is known and the scale is t7f or t7k. For
            // example, 101.3 kPa gives 1013 under t7k and about 29.91 under t7f. An unknown unit,
            // such as bar, falls through to the raw value followed by the unit.
            get {
                string source = (solnotecEntity.pressureUnits ?? string.Empty).Trim(); 
                string scale = solnotecSettings.tempScale;
                double conversion = conversionFactor(source);
                if (conversion > 0 && scale == t7f)
                    return $"{solnotecEntity.pressure * conversion * 0.02953}"; // source to hg
                if (conversion > 0 && scale == t7k)
                    return $"{solnotecEntity.pressure * conversion}"; // source to millibars
                return $"{solnotecEntity.pressure} {source}".Trim();
            }
        }

        /// <summary>
        /// The match ignores case. A return of 0 means the unit is unknown and tells
        /// current_pressure to show the raw value.
        /// </summary>
        static double conversionFactor(string name) {
            switch (name.ToLowerInvariant()) {
                // destination to millibars
                case "hpa":
                case "mb":
                case "mbar":
                    return 1.0;
                case "kpa":  
                    return 10.0;
                case "pa":
                    return 0.01;
                case "inhg":
                    return 33.8639;
                case "mmhg":
                    return 1.33322;
                case "psi":
                    return 68.9476;
            }
            return 0;
        }

        bool hasSolnotecWater() => solnotecEntity.waterMeter != null && solnotecEntity.waterMeter.isPresent;

            bool    hasflow => solnotecEntity.waterMeter != null && solnotecEntity.waterMeter.hasFlowRate;
            bool    hasUsage => solnotecEntity.waterMeter != null && solnotecEntity.waterMeter.hasUsageToday;
            bool useMetric       => solnotecSettings.tempScale == t7k;
            /// <summary>
            /// Scales the value only when tempScale equals t7k. For example, 2 becomes 7.570823568
            /// there and stays 2 under any other scale.
            /// </summary>
            double convertWater(double value) => !useMetric ? value : value * 3.785411784;

            /// <summary>
            /// convert the current flow to the current ui metric
            /// </summary>
            string formattedFlow(double temp) => !useMetric 
                ? $"flow: {temp}gal/f" 
                : $"flow: {convertWater(temp)}L/m";

            /// <summary>
            /// convert the current usage to the current ui metric
            /// </summary>
            string formattedUsage(double temp) => !useMetric 
                ? $"{temp}gal" 
                : $"{ convertWater(temp)}L";
            
            bool hasGas() => solnotecEntity.gasMeter != null && solnotecEntity.gasMeter.isPresent;
            bool hasGasUsage() => solnotecEntity.gasMeter != null && solnotecEntity.gasMeter.hasUsageToday;
            bool useCubicFeet => solnotecSettings.tempScale == t7f;
            /// <summary>
            /// Scales the value only when tempScale equals t7f. For example, 10 becomes 353.146667
            /// there and is returned unchanged under any other scale.
            /// </summary>
            double convertGas(double value) => !useCubicFeet ? value : value * 35.3146667;
            string formattedGasUsage(double temp) => !useCubicFeet 
                ? $"{temp}cm" 
                : $"{ convertGas(temp)}cf";

        /// <summary>
        /// Does nothing while the owner has an error, is initializing or is unlicensed. The
        /// property writes are batched, and a reading's property is updated only when its value is
        /// reported, so an unreported value keeps its last stored value. The tile, state events and
        /// connection status are refreshed after the batch closes.
        /// </summary>
        public void update() {
            onConsole?.Invoke(cln(cm, solnotecEntity.Name, solnotecEntity));

            if (solnotecOwner.Base._hasError || solnotecOwner.initializing || !solnotecOwner.isLicensed) return;

            try {

                using (solnotecOwner.Base.PropertyChangeTracker.StartBatchedUpdate()) {

                    ((SOLNOTECProperty<bool>)solnotecOwner.Properties[diEnableDisable]).Value = solnotecEntity.isAvailable;

                    uiDetailList.setLines(detailTile);

                    uiResetButton?.updateUI(uiResetButton.Value.text, uiResetButton.Value.icon, true, solnotecEntity.isAvailable);


                    if (solnotecEntity.hasTemperature && solnotecEntity.temperatureReported) {
                        updateProperty(stTemperature, current_temperature);
                    }
                    if (solnotecEntity.hasHumidity && solnotecEntity.humidityReported) {
                        updateProperty(stHumidity, solnotecEntity.humidity);
                    }
                    if (hasflow && solnotecEntity.waterMeter.flowRateReported) {
                        updateProperty(stFlowRate, Math.Round(convertWater(solnotecEntity.waterMeter.flowRate), 2));
                    }
                    if (hasUsage && solnotecEntity.waterMeter.usageTodayReported) {
                        updateProperty(stUsageToday, Math.Round(convertWater(solnotecEntity.waterMeter.usageToday), 1));
                    }
                    if (hasGasUsage() && solnotecEntity.gasMeter.usageTodayReported) {
                        updateProperty(stGasToday, Math.Round(convertGas(solnotecEntity.gasMeter.usageToday), 2));
                    }

                    if (hasCoverType()) {
                        updateProperty(stState, solnotecEntity.isOn);
                    }
                }
                // update the UI to show the tile only status and visibility
                updateTile((uiEnDis?.State ?? true));
                // Fires the state and reading change events after the properties have been
                // written, so anything triggered by an event sees the current values.
                establishState();
                uiConnectStatus.Update(solnotecEntity.isAvailable && (uiEnDis?.State ?? true));
            }
            catch (Exception ex) {
                onException?.Invoke(cm + solnotecEntity.Name + elq, ex);
            }
        }

        /// <summary>
        /// An unavailable device gives an empty list, which clears the detail lines. Otherwise the
        /// list holds the cover state, then every reading, then the status line, then a last-seen
        /// line. The last-seen line is skipped while lastSeen is DateTime.MinValue. A time from
        /// today shows as a short time; an earlier one also shows the weekday abbreviation.
        /// </summary>
        List<string> detailTile {
            get {
                var luiUIText = new List<string>();
                if (!solnotecEntity.isAvailable) return luiUIText; // return an empty ui list

                if (hasCoverType()) {
                    luiUIText.Add(((CPLLCSDKExtensionUIBase.friendlyName(solnotecSettings.coverType,
                             solnotecEntity.isOn ? coverTileFeedback() : coverTileFeedbackOpen()))));
                }
                luiUIText.AddRange(readings(false));
                var statusLine = uiConnectStatus.statusText();
                if (statusLine != null)
                    luiUIText.Add(statusLine);
                if (solnotecEntity.lastSeen != DateTime.MinValue)
                    luiUIText.Add(solnotecEntity.lastSeen.Date == DateTime.Today 
                        ? $"Seen: {solnotecEntity.lastSeen:t}" 
                        : $"Seen: {solnotecEntity.lastSeen:ddd} {solnotecEntity.lastSeen:t} ");
 
                return luiUIText;
            }
        }

        // only the active text as filtered by loc setting
        List<string> readings(bool filtered) {
            var luiTexts = new List<string>();

            // A line is added when the device has the value, that detail key has a non-blank
            // uiDetail entry, and the reading is reported, unless filtering is off or locShowAll
            // is set. The text function is called only for lines that pass, so values are not
            // formatted for lines that are skipped.
            Action<bool, bool, string, Func<string>> establish = (a, b, c, d) => {
                if (a && (!filtered || b || solnotecSettings.locShowAll) && !string.IsNullOrWhiteSpace(solnotecSettings.uiDetail(c)))
                    updateText(luiTexts, d());
            };
            // connect reading order to ui order
            establish(solnotecEntity.hasTemperature,              solnotecEntity.temperatureReported,  tlm,   () => formatted(solnotecEntity.temperature));
            establish(solnotecEntity.hasHumidity,                 solnotecEntity.humidityReported,     tls,   () => $"humidity: {solnotecEntity.humidity} %");
            establish(solnotecEntity.hasAbsoluteHumidity,         solnotecEntity.absoluteHumidityReported,   tn, () => $"g/m: {solnotecEntity.absoluteHumidity}");
            establish(solnotecEntity.hasLightLevel,               solnotecEntity.lightLevelReported,   me,    () => $"lux: {solnotecEntity.lightLevel}");
            establish(solnotecEntity.hasRelativeLight,            solnotecEntity.relativeLightReported,tl,    () => $"percent: {solnotecEntity.relativeLight} %");
            establish(solnotecEntity.hasLightColorTemperature,    solnotecEntity.lightColorTemperatureReported, u0, () => $"K: {solnotecEntity.lightColorTemperature}");
            establish(solnotecEntity.hasPressure,                 solnotecEntity.pressureReported,     u1,    () => current_pressure);
            establish(solnotecEntity.hasInternalPhotosensor,      solnotecEntity.internalPhotosensorReported, u4, () => $"open: {(solnotecEntity.internalPhotosensor ? dl : dm)}");
            establish(solnotecEntity.hasExternalPhotosensor,      solnotecEntity.externalPhotosensorReported, u7, () => $"external: {solnotecEntity.externalPhotosensor}");

            if (solnotecEntity.airQuality != null) {
                establish(solnotecEntity.airQuality.hasIndex,            solnotecEntity.airQuality.indexReported,       uk, () => $"air: {solnotecEntity.airQuality.index}");
                establish(solnotecEntity.airQuality.hasVoc,              solnotecEntity.airQuality.vocReported,         uo, () => $"raw: {solnotecEntity.airQuality.voc}");
                establish(solnotecEntity.airQuality.hasCarbonDioxide,    solnotecEntity.airQuality.carbonDioxideReported, ym, () => $"co2: {solnotecEntity.airQuality.carbonDioxide}ppm");
                establish(solnotecEntity.airQuality.hasCarbonMonoxide,   solnotecEntity.airQuality.carbonMonoxideReported,yn, () => $"co: {solnotecEntity.airQuality.carbonMonoxide}ppm");
                establish(solnotecEntity.airQuality.hasRadon,            solnotecEntity.airQuality.radonReported,       yo, () => $"radon: {solnotecEntity.airQuality.radon}bql");
                establish(solnotecEntity.airQuality.hasPm10,             solnotecEntity.airQuality.pm10Reported,        y5, () => $"pm10: {solnotecEntity.airQuality.pm10}ug/m3");
                establish(solnotecEntity.airQuality.hasPm2p5,            solnotecEntity.airQuality.pm2p5Reported,       y2, () => $"pm25: {solnotecEntity.airQuality.pm2p5}ug/m3");

                // Each active air-quality warning adds its own line, and a null warning list adds
                // none.
                foreach (var warning in solnotecEntity.airQuality.activeWarnings ?? new List<string>())
                    luiTexts.Add($"Warning: {warning}");
            }

            if (solnotecEntity.powerMeter != null) {
                establish(solnotecEntity.powerMeter.hasVoltage,          solnotecEntity.powerMeter.voltageReported,     ml, () => $"v: {solnotecEntity.powerMeter.voltage}");
                establish(solnotecEntity.powerMeter.hasAmperage,         solnotecEntity.powerMeter.amperageReported,    mm, () => $"amps: {solnotecEntity.powerMeter.amperage}");
                establish(solnotecEntity.powerMeter.hasPower,            solnotecEntity.powerMeter.powerReported,       tq, () => $"{solnotecEntity.powerMeter.power}w");
                establish(solnotecEntity.powerMeter.hasEnergy,           solnotecEntity.powerMeter.energyReported,      ms, () => $"{solnotecEntity.powerMeter.energy}wh");
                establish(solnotecEntity.powerMeter.hasFrequency,        solnotecEntity.powerMeter.frequencyReported,   mx, () => $"{solnotecEntity.powerMeter.frequency}hz");
            }

            var waterMeter = solnotecEntity.waterMeter;
            if (waterMeter != null) {
                establish(waterMeter.hasFlowRate,         waterMeter.flowRateReported,   u9,  () => formattedFlow(waterMeter.flowRate));
                establish(waterMeter.hasUsageToday,       waterMeter.usageTodayReported, uw,  () => $"today: {formattedUsage(waterMeter.usageToday)}");
                establish(waterMeter.hasUsageMonth,       waterMeter.usageMonthReported, my,  () => $"month: {(waterMeter.usageMonth)}, since:{(waterMeter.usageSince)}");
            }
            
            var gasMeter = solnotecEntity.gasMeter;
            if (gasMeter != null) {
                establish(gasMeter.hasTotal,              gasMeter.totalReported,        m3,  () => $"gas: {gasMeter.total}, since:{(gasMeter.usageSince)}");
                establish(gasMeter.hasUsageToday,         gasMeter.usageTodayReported,   waterGasUsageTodayTile,  () => $"today: {formattedGasUsage(gasMeter.usageToday)}");
            }
            return luiTexts;
        }

        /// <summary>
        /// Events are skipped while the device is unavailable or disabled, so they keep their last
        /// state until the device returns.
        /// </summary>
        void establishState() {
            if (!solnotecEntity.isAvailable || !(uiEnDis?.State ?? true)) 
                return;
            if (hasCoverType())
                sEventState?.Update(solnotecEntity.isOn);
            CPLLCSDKDeviceUIReading.establishEvents(unit, onConsole);
        }

        /** <summary>
           Update the UI to the SIMPL program with ALL the feedbacks state
           </summary>**/
        public void updateUIInitialize() {
            onConsole?.Invoke(cm + solnotecEntity.Name + rat + solnotecSettings.uiTitle);

            // Writes the title and initializes each UI part inside one batch. It then sets
            // isInitialized, which later updateUI calls test so that this runs only once.
            using (solnotecOwner.Base.PropertyChangeTracker.StartBatchedUpdate()) {

                ((SOLNOTECProperty<string>)solnotecOwner.Properties[diTitle]).Value = solnotecSettings.uiTitle;

                if (uiEnDis != null)
                    uiEnDis.initializeUI();

                uiPinNumber?.initializeUI();
                uiDetailList.initializeUI();
                uiResetButton?.initializeUI();
            }

            updateTile((uiEnDis?.State ?? true));
            solnotecOwner.isInitialized = true;
        }

        /// <summary>
        ///  Update the UI to the SIMPL program
        /// </summary>
        public void updateUI() {

            try {
                onConsole?.Invoke($"{cm}{solnotecEntity.Name} UpdateUI e={solnotecOwner.Base._hasError} i={solnotecOwner.initializing} l={solnotecOwner.isLicensed} e={solnotecOwner.isEnabled}");

                // Uses the same guard as update, so nothing is written while the owner has an
                // error, is initializing or is unlicensed.
                if (solnotecOwner.Base._hasError || solnotecOwner.initializing || !solnotecOwner.isLicensed) return;

                if (!solnotecOwner.isInitialized)
                    updateUIInitialize();

                using (solnotecOwner.Base.PropertyChangeTracker.StartBatchedUpdate()) {
                    uiPinNumber?.updateUI(true, true);
                }
                update();
            }

            catch (Exception ex) {
                onException?.Invoke($"{cm}{solnotecEntity.Name} UpdateUI", ex);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Gives the cached reading list a concrete element type. All of its behavior comes from
        /// CPLLCSDKDeviceUIReading.
        /// </summary>
        sealed class SensorReading : CPLLCSDKDeviceUIReading {
        }
    }
}
