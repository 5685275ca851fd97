/*
 * Defines a fan device on top of SOLNOTECRelayLightsDevice. Most features come as a triple: a has…
 * flag, a current value and a show… flag. The has… flags start false and the show… flags start
 * true, so a feature stays off until a subclass sets its has… flag. Eco has no show flag, and set
 * speed shares showSpeed. The setters store values unchecked, and every setFan… command is an
 * empty hook for a subclass to override.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECFanDevice : SOLNOTECRelayLightsDevice
    {
        #region • Base <-

        private bool _hasSetSpeed;

        /// <summary>
        /// Built with SOLNOTECRange's own defaults, because no bounds are set here. The same holds
        /// for breezeSpeed, unlike the camera ranges, which get explicit limits.
        /// </summary>
        private SOLNOTECRange _speed = new SOLNOTECRange();

        private bool _showSpeed = true;

        private bool _hasDirection;
        private bool _isReverse;

        private bool _showDirection = true;

        private bool _hasBreeze;
        private bool _breeze;

        private bool _showBreeze = true;

        private bool _hasBreezeSpeed;

        private SOLNOTECRange _breezeSpeed = new SOLNOTECRange();

        private bool _showBreezeSpeed = true;

        private bool _hasOscillate;
        private bool _oscillate;

        private bool _showOscillate = true;

        private bool _hasSleepTimer;
        /// <summary>
        /// sleepTimer starts at 0. The matching command takes its argument named seconds.
        /// </summary>
        private long _sleepTimer;

        private bool _showSleepTimer = true;

        private bool _hasPresets;
        /// <summary>
        /// presets starts as an empty list and preset as "", so no preset is selected until one is
        /// set.
        /// </summary>
        private System.Collections.Generic.List<string> _presets = new System.Collections.Generic.List<string>();
        private string _preset = string.Empty;

        private bool _showPresets = true;

        private bool _hasEco;
        private bool _eco;

        #endregion

        public SOLNOTECFanDevice()
        {
        }

        public bool hasSetSpeed
        {
            get { return _hasSetSpeed; }
            set { _hasSetSpeed = value; }
        }

        public SOLNOTECRange speed
        {
            get { return _speed; }
            set { _speed = value; }
        }

        public bool showSpeed
        {
            get { return _showSpeed; }
            set { _showSpeed = value; }
        }

        public bool hasDirection
        {
            get { return _hasDirection; }
            set { _hasDirection = value; }
        }

        public bool isReverse
        {
            get { return _isReverse; }
            set { _isReverse = value; }
        }

        public bool showDirection
        {
            get { return _showDirection; }
            set { _showDirection = value; }
        }

        public bool hasBreeze
        {
            get { return _hasBreeze; }
            set { _hasBreeze = value; }
        }

        public bool breeze
        {
            get { return _breeze; }
            set { _breeze = value; }
        }

        public bool showBreeze
        {
            get { return _showBreeze; }
            set { _showBreeze = value; }
        }

        public bool hasBreezeSpeed
        {
            get { return _hasBreezeSpeed; }
            set { _hasBreezeSpeed = value; }
        }

        public SOLNOTECRange breezeSpeed
        {
            get { return _breezeSpeed; }
            set { _breezeSpeed = value; }
        }

        public bool showBreezeSpeed
        {
            get { return _showBreezeSpeed; }
            set { _showBreezeSpeed = value; }
        }

        public bool hasOscillate
        {
            get { return _hasOscillate; }
            set { _hasOscillate = value; }
        }

        public bool oscillate
        {
            get { return _oscillate; }
            set { _oscillate = value; }
        }

        public bool showOscillate
        {
            get { return _showOscillate; }
            set { _showOscillate = value; }
        }

        public bool hasSleepTimer
        {
            get { return _hasSleepTimer; }
            set { _hasSleepTimer = value; }
        }

        public long sleepTimer
        {
            get { return _sleepTimer; }
            set { _sleepTimer = value; }
        }

        public bool showSleepTimer
        {
            get { return _showSleepTimer; }
            set { _showSleepTimer = value; }
        }

        public bool hasPresets
        {
            get { return _hasPresets; }
            set { _hasPresets = value; }
        }

        public System.Collections.Generic.List<string> presets
        {
            get { return _presets; }
            set { _presets = value; }
        }

        public string preset
        {
            get { return _preset; }
            set { _preset = value; }
        }

        public bool showPresets
        {
            get { return _showPresets; }
            set { _showPresets = value; }
        }

        public bool hasEco
        {
            get { return _hasEco; }
            set { _hasEco = value; }
        }

        public bool eco
        {
            get { return _eco; }
            set { _eco = value; }
        }

        /// <summary>
        /// Speed commands take a long, while the stored speed and breezeSpeed are ranges. Nothing
        /// here maps one to the other.
        /// </summary>
        public virtual void setFanSpeed(long value)
        {
        }

        public virtual void setFanDirection(bool reverse)
        {
        }

        public virtual void setFanBreeze(bool on)
        {
        }

        public virtual void setFanBreezeSpeed(long value)
        {
        }

        public virtual void setFanOscillate(bool on)
        {
        }

        public virtual void setFanSleepTimer(long seconds)
        {
        }

        /// <summary>
        /// Takes a preset by name. Nothing here checks that the name is in presets.
        /// </summary>
        public virtual void setFanPreset(string name)
        {
        }

        public virtual void setFanEco(bool on)
        {
        }
    }
}
