/*
 * Base classes for devices. Each device carries its identity text, availability, on/off state and
 * polling settings, and subclasses add capability flags, current values and virtual command
 * methods for covers, buttons and cameras. Every command method here is empty, so a device
 * subclass must override each one it supports. SOLNOTECConsoleActions is where console routing
 * happens. One console delegate is pushed to the actions object and to each device it lists. A
 * second path through wireConsole gets that delegate only while testing is on, and null otherwise.
 * All three entry points do this under one lock.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Plain data holder. No setter validates or raises change events, so a value written here
    /// takes effect only when other code reads it back.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        #region • Console <-

        /// <summary>
        /// setConsole in SOLNOTECConsoleActions assigns this for each device its consoleDevices
        /// yields. It stays null until then, so invoke it with a null check.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        #endregion

        #region • Base <-

        /// <summary>
        /// The text fields start as string.Empty, so the getters return "" rather than null until
        /// something is set. The setters accept null without checking.
        /// </summary>
        private string _uuid = string.Empty;
        private string _name = string.Empty;
        private string _address = string.Empty;
        private string _url = string.Empty;
        private string _manufacturer = string.Empty;
        private string _model = string.Empty;
        private string _serialNumber = string.Empty;
        private string _mac = string.Empty;
        private string _firmwareVersion = string.Empty;

        private int _number;
        private int _index;
        private bool _isOn;
        /// <summary>
        /// Availability starts true while isOn, isInitialized and hasPolling start false, so a new
        /// device reads as available but off and not polled.
        /// </summary>
        private bool _isAvailable = true;
        private bool _isInitialized;

        /// <summary>
        /// pollingSeconds starts at 0, and pollingMin and pollingMax start at 30 and 300. The
        /// setters store values as given, so keeping pollingSeconds inside that range is left to
        /// the callers.
        /// </summary>
        private int _pollingSeconds;
        private int _pollingMin = 30;
        private int _pollingMax = 300;
        private bool _hasPolling;

        #endregion

        public SOLNOTECBaseDevice()
        {
        }

        public string ID
        {
            get { return _uuid; }
            set { _uuid = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        public string URL
        {
            get { return _url; }
            set { _url = value; }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }

        public string Model
        {
            get { return _model; }
            set { _model = value; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        public string MAC
        {
            get { return _mac; }
            set { _mac = value; }
        }

        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; }
        }

        public int Number
        {
            get { return _number; }
            set { _number = value; }
        }

        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public bool isOn
        {
            get { return _isOn; }
            set { _isOn = value; }
        }

        public bool isAvailable
        {
            get { return _isAvailable; }
            set { _isAvailable = value; }
        }

        public bool isInitialized
        {
            get { return _isInitialized; }
            set { _isInitialized = value; }
        }

        public bool hasPolling
        {
            get { return _hasPolling; }
            set { _hasPolling = value; }
        }

        public int pollingSeconds
        {
            get { return _pollingSeconds; }
            set { _pollingSeconds = value; }
        }

        public int pollingMin
        {
            get { return _pollingMin; }
            set { _pollingMin = value; }
        }

        public int pollingMax
        {
            get { return _pollingMax; }
            set { _pollingMax = value; }
        }

        /// <summary>
        /// Does nothing in the base class. A subclass that polls overrides it.
        /// </summary>
        public virtual void pollingUpdate()
        {
        }
    }

    /// <summary>
    /// Adds a movement state and open/close transition settings for devices that open, close and
    /// possibly stop.
    /// </summary>
    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
        #region • Base <-

        /// <summary>
        /// Starts at the default value of SOLNOTECMoveState until a subclass or caller sets it.
        /// </summary>
        private SOLNOTECMoveState _state;
        private bool _hasStop;
        private bool _hasEntry;

        /// <summary>
        /// Transitions are on by default, with 5000 for both open and close. Nothing in this class
        /// times or runs a transition with these values.
        /// </summary>
        private bool _hasTransition = true;
        private long _transitionOpen = 5000;
        private long _transitionClose = 5000;

        #endregion

        public SOLNOTECBaseDeviceOpenCloseStop()
        {
        }

        #region • Public properties <-

        public SOLNOTECMoveState state
        {
            get { return _state; }
            set { _state = value; }
        }

        public bool hasStop
        {
            get { return _hasStop; }
            set { _hasStop = value; }
        }

        public bool hasEntry
        {
            get { return _hasEntry; }
            set { _hasEntry = value; }
        }

        #endregion

        public bool hasTransition
        {
            get { return _hasTransition; }
            set { _hasTransition = value; }
        }

        public long transitionOpen
        {
            get { return _transitionOpen; }
            set { _transitionOpen = value; }
        }

        public long transitionClose
        {
            get { return _transitionClose; }
            set { _transitionClose = value; }
        }

        /// <summary>
        /// Derived on every read and not stored. For example, with state set to opening it returns
        /// true, and with any state other than opening or closing it returns false.
        /// </summary>
        public bool isMoving
        {
            get { return state == SOLNOTECMoveState.opening || state == SOLNOTECMoveState.closing; }
        }
    }


    /// <summary>
    /// Press and release are separate empty hooks, so a subclass can act on both edges of a button
    /// action.
    /// </summary>
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECButtonDevice() : base()
        {
        }

        public virtual void setPress()
        {
        }

        public virtual void setRelease()
        {
        }
    }

    /// <summary>
    /// Holds camera capabilities as paired flags and values, such as hasZoom with zoom and
    /// hasAutoFocus with autoFocus. It also holds the stream list and empty command hooks.
    /// </summary>
    public class SOLNOTECCameraDevice : SOLNOTECBaseDevice
    {
        #region • Base <-

        private bool _hasPanTilt;
        private bool _hasDiagonal;
        private bool _hasOrientation;

        /// <summary>
        /// Starts as an empty list, not null. The setter swaps in the whole list, and that can
        /// include null.
        /// </summary>
        private System.Collections.Generic.List<SOLNOTECCameraStream> _streams = new System.Collections.Generic.List<SOLNOTECCameraStream>();

        /// <summary>
        /// Pan defaults to -180..180 and tilt to -90..90, both with step 1 and centred at 0.
        /// </summary>
        private SOLNOTECRange _pan = new SOLNOTECRange { min = -180, max = 180, step = 1, value = 0 };
        private SOLNOTECRange _tilt = new SOLNOTECRange { min = -90, max = 90, step = 1, value = 0};

        private bool _hasZoom, _hasZoomLevel;

        /// <summary>
        /// Zoom defaults to 1..10 in steps of 0.1, starting at 1. Focus defaults to 0..100 starting
        /// at 0.
        /// </summary>
        private SOLNOTECRange _zoom = new SOLNOTECRange { min = 1, max = 10, step = 0.1, value = 1};

        private bool _hasFocus, _hasFocusLevel;

        private SOLNOTECRange _focus = new SOLNOTECRange { min = 0, max = 100, step = 1, value = 0 };

        private bool _hasAutoFocus, _autoFocus;

        private bool _hasBrightness;

        /// <summary>
        /// Brightness starts at 50, the middle of its 0..100 default range.
        /// </summary>
        private SOLNOTECRange _brightness = new SOLNOTECRange { min = 0, max = 100, step = 1, value = 50 };

        private bool _hasAutoBrightness, _autoBrightness;

        private bool _hasStep, _hasCalibrate;

        private bool _hasPrivacy, _isPrivacy;
        private bool _hasPower;

        /// <summary>
        /// Power reads as on by default even though hasPower starts false.
        /// </summary>
        private SOLNOTECPowerState _power = SOLNOTECPowerState.on;

        /// <summary>
        /// presets is a plain count starting at 0, and hasPresetSave starts false.
        /// </summary>
        private int _presets;
        private bool _hasPresetSave;

        #endregion

        public SOLNOTECCameraDevice() : base()
        {
        }

        public System.Collections.Generic.List<SOLNOTECCameraStream> streams
        {
            get { return _streams; }
            set { _streams = value; }
        }

        public bool hasPanTilt
        {
            get { return _hasPanTilt; }
            set { _hasPanTilt = value; }
        }

        public bool hasDiagonal
        {
            get { return _hasDiagonal; }
            set { _hasDiagonal = value; }
        }

        public bool hasOrientation
        {
            get { return _hasOrientation; }
            set { _hasOrientation = value; }
        }

        public SOLNOTECRange pan
        {
            get { return _pan; }
            set { _pan = value; }
        }

        public SOLNOTECRange tilt
        {
            get { return _tilt; }
            set { _tilt = value; }
        }

        public bool hasZoom
        {
            get { return _hasZoom; }
            set { _hasZoom = value; }
        }

        public bool hasZoomLevel
        {
            get { return _hasZoomLevel; }
            set { _hasZoomLevel = value; }
        }

        public SOLNOTECRange zoom
        {
            get { return _zoom; }
            set { _zoom = value; }
        }

        public bool hasFocus
        {
            get { return _hasFocus; }
            set { _hasFocus = value; }
        }

        public bool hasFocusLevel
        {
            get { return _hasFocusLevel; }
            set { _hasFocusLevel = value; }
        }

        public SOLNOTECRange focus
        {
            get { return _focus; }
            set { _focus = value; }
        }

        public bool hasAutoFocus
        {
            get { return _hasAutoFocus; }
            set { _hasAutoFocus = value; }
        }

        public bool autoFocus
        {
            get { return _autoFocus; }
            set { _autoFocus = value; }
        }

        public bool hasBrightness
        {
            get { return _hasBrightness; }
            set { _hasBrightness = value; }
        }

        public SOLNOTECRange brightness
        {
            get { return _brightness; }
            set { _brightness = value; }
        }

        public bool hasAutoBrightness
        {
            get { return _hasAutoBrightness; }
            set { _hasAutoBrightness = value; }
        }

        public bool autoBrightness
        {
            get { return _autoBrightness; }
            set { _autoBrightness = value; }
        }

        public bool hasStep
        {
            get { return _hasStep; }
            set { _hasStep = value; }
        }

        public bool hasCalibrate
        {
            get { return _hasCalibrate; }
            set { _hasCalibrate = value; }
        }

        public bool hasPrivacy
        {
            get { return _hasPrivacy; }
            set { _hasPrivacy = value; }
        }

        public bool isPrivacy
        {
            get { return _isPrivacy; }
            set { _isPrivacy = value; }
        }

        public bool hasPower
        {
            get { return _hasPower; }
            set { _hasPower = value; }
        }

        public SOLNOTECPowerState power
        {
            get { return _power; }
            set { _power = value; }
        }

        public int presets
        {
            get { return _presets; }
            set { _presets = value; }
        }

        public bool hasPresetSave
        {
            get { return _hasPresetSave; }
            set { _hasPresetSave = value; }
        }
        
        /// <summary>
        /// None of these commands checks the matching has… flag. A subclass override runs whenever
        /// it is called, whatever the flags say.
        /// </summary>
        public virtual void setMove(SOLNOTECCameraMove move, double speed, double tiltSpeed)
        {
        }

        public virtual void setMoveStop(SOLNOTECCameraMove move)
        {
        }

        public virtual void setStep(SOLNOTECCameraMove move, double speed, double tiltSpeed)
        {
        }

        public virtual void setOrientation(double? panAngle, double? tiltAngle, double panSpeed, double tiltSpeed)
        {
        }

        public virtual void setZoom(double level, double? speed)
        {

        }

        public virtual void setFocus(double level)
        {

        }

        public virtual void setFocusTrigger()
        {
        }

        public virtual void setCalibrate()
        {
        }

        public virtual void setAutoFocus(bool enable)
        {
        }

        public virtual void setBrightness(double level)
        {

        }

        public virtual void setAutoBrightness(bool enable)
        {
        }

        public virtual void setPrivacy(bool enable)
        {
        }

        public virtual void setPower(bool on)
        {
        }

        public virtual void setPresetRecall(int preset)
        {
        }

        public virtual void setPresetSave(int preset)
        {
        }
    }

    /// <summary>
    /// Describes one camera stream. Its defaults describe a main RTSP stream with H.264 video and
    /// no audio.
    /// </summary>
    public class SOLNOTECCameraStream
    {
        #region • Public properties <-

        /// <summary>
        /// id "main" and name "Main" are the defaults, so several streams left at their defaults
        /// would share the same id.
        /// </summary>
        private string _id = "main";
        private string _name = "Main";
        private string _url = string.Empty;
        private string _protocol = "rtsp";
        private string _videoEncoding = "h264";
        private string _audioEncoding = string.Empty;

        /// <summary>
        /// Width, height, frame rate and bitrate start at 0 until set.
        /// </summary>
        private double _width;
        private double _height;
        private double _frameRate;
        private double _bitrate;

        private bool _isActive = true;

        public SOLNOTECCameraStream()
        {
        }

        #endregion

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string url
        {
            get { return _url; }
            set { _url = value; }
        }

        public string protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }

        public string videoEncoding
        {
            get { return _videoEncoding; }
            set { _videoEncoding = value; }
        }

        public string audioEncoding
        {
            get { return _audioEncoding; }
            set { _audioEncoding = value; }
        }

        public double width
        {
            get { return _width; }
            set { _width = value; }
        }

        public double height
        {
            get { return _height; }
            set { _height = value; }
        }

        public double frameRate
        {
            get { return _frameRate; }
            set { _frameRate = value; }
        }

        public double bitrate
        {
            get { return _bitrate; }
            set { _bitrate = value; }
        }

        public bool isActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        /// <summary>
        /// Derived from audioEncoding: it is false when that is null or empty, which is the
        /// default, and true for any other value.
        /// </summary>
        public bool hasAudio
        {
            get { return !string.IsNullOrEmpty(audioEncoding); }
        }

        /// <summary>
        /// bitrate and isActive are left out. With defaults and no url this gives "Stream[main]
        /// Main url= proto=rtsp video=h264 audio= 0x0px 0fps".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Stream[{0}] {1} url={2} proto={3} video={4} audio={5} {6}x{7}px {8}fps", id, name, url, protocol, videoEncoding, audioEncoding, width, height, frameRate);
        }
    }

    /// <summary>
    /// Routes one console delegate to this object, to the devices it lists and, while testing, to
    /// subclass wiring through wireConsole.
    /// </summary>
    public abstract class SOLNOTECConsoleActions : SOLNOTECBaseActions
    {
        /// <summary>
        /// Volatile because it is read outside the lock, in rewireConsole's log message. Writes
        /// happen only inside consoleSync.
        /// </summary>
        protected volatile bool isTesting;

        /// <summary>
        /// Serializes every wireConsole call and console reassignment, so wiring never sees a
        /// half-done update.
        /// </summary>
        protected readonly object consoleSync = new object();

        protected SOLNOTECConsoleActions() : base()
        {
        }

        /// <summary>
        /// Empty by default, so setConsole changes no device unless a subclass overrides this to
        /// list its devices.
        /// </summary>
        protected virtual System.Collections.Generic.IEnumerable<SOLNOTECBaseDevice> consoleDevices
        {
            get { return Array.Empty<SOLNOTECBaseDevice>(); }
        }

        /// <summary>
        /// Receives the current console while testing and null otherwise. It is always called while
        /// consoleSync is held.
        /// </summary>
        protected abstract void wireConsole(Action<string> console);

        /// <summary>
        /// Logs through the current console before taking the lock. It then stores the flag and
        /// rewires, so setTesting(false) makes the subclass drop its console by receiving null.
        /// </summary>
        public void setTesting(bool testing)
        {
            onConsole?.Invoke(string.Format("{0}.setTesting(testing: {1})", GetType().Name, testing));

            lock (consoleSync)
            {
                isTesting = testing;
                wireConsole(isTesting ? onConsole : null);
            }
        }

        /// <summary>
        /// Re-applies the current wiring without changing any state, for a subclass that needs
        /// wireConsole again, such as after its devices change.
        /// </summary>
        protected void rewireConsole()
        {
            onConsole?.Invoke(string.Format("{0}.rewireConsole(isTesting: {1})", GetType().Name, isTesting));

            lock (consoleSync)
            {
                wireConsole(isTesting ? onConsole : null);
            }
        }

        /// <summary>
        /// Replaces the console everywhere in one locked step. For example, setConsole(c) while not
        /// testing gives c to this object and to each listed device, but passes null to
        /// wireConsole.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            // The binding message goes through the new console, not the old one. Passing null
            // skips the message and clears the console.
            if (console != null)
                console(GetType().Name + ".setConsole(bound)");

            lock (consoleSync)
            {
                onConsole = console;

                // Devices get the console whether or not testing is on. Only wireConsole is gated
                // by isTesting.
                foreach (var device in consoleDevices)
                    device.onConsole = console;

                wireConsole(isTesting ? onConsole : null);
            }
        }
    }
}
