/*
 * Control classes that expose a device's UI to the host through the owner's properties and
 * commands. Each control registers its values with property in establishProperties, pushes later
 * changes with publish, and takes host input through command handlers set up in establishActions.
 * Value-based controls send host input through changed, which subclasses override to republish
 * derived texts or to filter input. The kind each control reports names its type to the host. The
 * two button-list classes are plain holders of names with no properties of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Whether the device is enabled; it starts enabled and keeps the installer's choice.
    /// </summary>
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUIValue<bool>
    {
        public const string eIconGear = "gear";

        /// <summary>
        /// The control name is fixed, so a device has a single enable/disable control.
        /// </summary>
        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string icon, int order) : base(owner, "enableDisable", order)
        {
            Icon = icon;
            // Set before any kept choice is read, so a device counts as enabled until the
            // installer's choice is retrieved.
            value = true;
        }

        public string Icon { get; }
        public bool State { get { return Value; } }
        protected override string kind { get { return "enableDisable"; } }
    }

    /// <summary>
    /// Which screens show the device: home, room, a click button and tile only.
    /// </summary>
    public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// The object passed in is shared, so retrieveAttributes writes the screen choices where
        /// every other holder of the same settings sees them.
        /// </summary>
        private readonly CPLLCSDKDeviceSettings settings;

        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order) : base(owner, "screen", order)
        {
            this.settings = settings;
        }

        public override void establishAttributes()
        {
            owner.Configuration.addScreen(settings.hasHome, settings.hasRoom);
            owner.Configuration.addMissingUI(settings.hasHome, settings.hasRoom, settings.hasClick, false, settings.hasTileOnly);
        }

        public override void retrieveAttributes()
        {
            // The configuration's values overwrite the settings' defaults, where home and room
            // start on and click and tile-only start off.
            settings.hasHome = owner.Configuration.getBool("ui-home");
            settings.hasRoom = owner.Configuration.getBool("ui-room");
            settings.hasClick = owner.Configuration.getBool("ui-click");
            settings.hasTileOnly = owner.Configuration.getBool("ui-only-tile");
        }
    }

    /// <summary>
    /// An optional pin code that unlocks the device's controls for a minute; each use extends
    /// the time. Without a configured code the controls are never locked.
    /// </summary>
    public class CPLLCSDKExtensionUIPinCode : CPLLCSDKExtensionUIBase
    {
        public const int unlockSeconds = 60;
        /// <summary>
        /// An empty code means no pin: hasPinCode is false and the controls are never locked.
        /// </summary>
        private string code = string.Empty;
        private bool locked;
        /// <summary>
        /// Only one timer exists at a time, because timerExtend disposes the previous one before
        /// creating the next.
        /// </summary>
        private SOLNOTECTimer timer;

        public Action onPinLocked;
        public Action onPinUnLocked;

        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order) : base(owner, "pinCode", order) { }

        public bool hasPinCode { get { return code.Length > 0; } }
        public bool isLocked { get { return locked; } }

        public override void establishAttributes() { owner.Configuration.addPinCode(false); }

        public override void retrieveAttributes()
        {
            // A null code counts as empty, and trimming makes a code of only spaces count as none.
            code = (owner.Configuration.getString("display-code") ?? string.Empty).Trim();
            // The controls start locked exactly when a code is configured.
            locked = hasPinCode;
        }

        public override void establishProperties() { property("Locked", locked); }

        public override void establishActions()
        {
            command("Enter", args =>
            {
                argument(args, "value", out string entered);
                // With no code, or with a wrong entry, nothing changes and no callback runs.
                if (!hasPinCode || entered != code) return;
                locked = false;
                publish("Locked", false);
                // Must follow the unlock, since timerExtend returns at once while locked is still
                // true.
                timerExtend();
                onPinUnLocked?.Invoke();
            });
        }

        /// <summary>
        /// Restarts the unlock time while unlocked.
        /// </summary>
        public void timerExtend()
        {
            // A locked or code-less control starts no timer, so presses on a locked device do not
            // unlock it.
            if (locked || !hasPinCode) return;
            timer?.Dispose();
            // Replacing the timer restarts the countdown from unlockSeconds, so each use gives a
            // fresh full period.
            timer = new SOLNOTECTimer(lockNow, unlockSeconds, false, false);
        }

        private void lockNow()
        {
            locked = true;
            publish("Locked", true);
            onPinLocked?.Invoke();
        }

        public override void initializeUI() { publish("Locked", locked); }
        public override void updateUI() { publish("Locked", locked); }
        /// <summary>
        /// The lock shows only while the control is enabled as well.
        /// </summary>
        public void updateUI(bool show, bool enabled) { publish("Locked", locked && enabled); }

        /// <summary>
        /// Without a code the pin control adds nothing to the page.
        /// </summary>
        public override string createUI(int indent) { return hasPinCode ? base.createUI(indent) : string.Empty; }
        protected override string kind { get { return "pinCode"; } }

        public override void Dispose()
        {
            // Disposing the timer keeps lockNow from running after the control is gone.
            timer?.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// A two-button control: the open button switches on, the close button off. Presses come in
    /// through the "Press" command with the button's key.
    /// </summary>
    public class CPLLCSDKExtensionUIToggle : CPLLCSDKExtensionUIValue<bool>
    {
        /// <summary>
        /// The close button stands for value false and the open button for true, in getFB, getLabel
        /// and Press alike.
        /// </summary>
        protected readonly CPLLCSDKUIXButton close;
        protected readonly CPLLCSDKUIXButton open;

        public Action onButtonPressed;
        /// <summary>
        /// Receives the pressed button's key and the feedback text of the state that results.
        /// </summary>
        public Action<string, string> onStateChanged;

        public CPLLCSDKExtensionUIToggle(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open)
            : this(owner, "toggle", order, close, open) { }

        protected CPLLCSDKExtensionUIToggle(ICPLLCOwner owner, string name, int order, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open) : base(owner, name, order)
        {
            this.close = close;
            this.open = open;
        }

        /// <summary>
        /// The feedback text of the current state, else its button text.
        /// </summary>
        public string getFB()
        {
            var button = value ? open : close;
            // Example: an open button with uiText "Opened" gives "Opened"; with empty uiText it
            // gives its text, such as "Open".
            return string.IsNullOrEmpty(button.uiText) ? button.text : button.uiText;
        }

        public string getLabel() { return (value ? open : close).text; }

        public void resetUi()
        {
            publish(string.Empty, value);
            publish("Label", getLabel());
        }

        public override void establishProperties()
        {
            base.establishProperties();
            property("Label", getLabel());
        }

        public override void establishActions()
        {
            base.establishActions();
            command("Press", args =>
            {
                argument(args, "value", out string key);
                // The open key is checked first, so if both buttons share a key the press counts
                // as open.
                var button = key == open.key ? open : key == close.key ? close : null;
                // An unknown key, or a button without an action, is ignored and raises no
                // callback.
                if (button == null || !button.hasAction) return;
                // Runs before the value changes, so a pin-code timer hooked here is extended
                // before the device gets the command.
                onButtonPressed?.Invoke();
                changed(button == open);
                onStateChanged?.Invoke(button.key, getFB());
            });
        }

        public override void updateUI() { resetUi(); }
        public override void initializeUI() { resetUi(); }
        protected override string kind { get { return "toggle"; } }
    }

    /// <summary>
    /// A toggle for a relay beside the device, named after the relay's kind.
    /// </summary>
    public class CPLLCSDKExtensionUIRelay : CPLLCSDKExtensionUIToggle
    {
        /// <summary>
        /// The name comes from coverType in camel case, or "relay" when none is set, while kind
        /// stays "relay" either way.
        /// </summary>
        public CPLLCSDKExtensionUIRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay, CPLLCSDKDeviceSettings settings, int order, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open, bool hasSave, bool hasSequence)
            : base(owner, string.IsNullOrEmpty(settings.coverType) ? "relay" : SOLNOTECEntityConvert.camelCase(settings.coverType), order, close, open)
        {
            this.hasSave = hasSave;
            this.hasSequence = hasSequence;
        }

        protected override string kind { get { return "relay"; } }
    }

    /// <summary>
    /// An on/off switch with a text for each state.
    /// </summary>
    public class CPLLCSDKExtensionUIToggleSwitch : CPLLCSDKExtensionUIValue<bool>
    {
        private readonly string textOn;
        private readonly string textOff;

        public CPLLCSDKExtensionUIToggleSwitch(ICPLLCOwner owner, string name, int order, string textOn, string textOff) : base(owner, name, order)
        {
            this.textOn = textOn;
            this.textOff = textOff;
        }

        public string Text { get { return value ? textOn : textOff; } }

        public override void establishProperties()
        {
            base.establishProperties();
            property("Text", Text);
        }

        /// <summary>
        /// Both setValue and changed republish Text after the base call, so the text follows device
        /// updates and host input alike.
        /// </summary>
        public override void setValue(bool value)
        {
            base.setValue(value);
            publish("Text", Text);
        }

        protected override void changed(bool value)
        {
            base.changed(value);
            publish("Text", Text);
        }

        protected override string kind { get { return "switch"; } }
    }

    /// <summary>
    /// A value within a range, shown with Format and units.
    /// </summary>
    public class CPLLCSDKExtensionUISlider<T> : CPLLCSDKExtensionUIValue<T>
    {
        /// <summary>
        /// Null units become empty, so Text never carries a null.
        /// </summary>
        protected readonly string units;
        public bool useSegmented;
        /// <summary>
        /// A composite format string that receives the value as {0}.
        /// </summary>
        public string Format = "{0}";
        public T Minimum;
        public T Maximum;
        public T Step;

        public CPLLCSDKExtensionUISlider(ICPLLCOwner owner, string name, int order, string units) : base(owner, name, order)
        {
            this.units = units ?? string.Empty;
        }

        public void setRange(T min, T max, T step)
        {
            Minimum = min;
            Maximum = max;
            Step = step;
            // Example: setRange(0, 100, 1) publishes "0..100/1".
            publish("Range", Minimum + ".." + Maximum + "/" + Step);
        }

        /// <summary>
        /// Registers the kept value with the range's minimum as its start.
        /// </summary>
        public void establishAttributes(T min)
        {
            // The value is set before registration, so the kept item starts at the range's
            // minimum.
            value = min;
            establishAttributes();
        }

        public override void establishProperties()
        {
            base.establishProperties();
            property("Range", Minimum + ".." + Maximum + "/" + Step);
            property("Text", Text);
        }

        /// <summary>
        /// Example: with Format "{0}", value 40 and units "%", Text is "40%".
        /// </summary>
        public string Text { get { return string.Format(Format, value) + units; } }

        public override void setValue(T value)
        {
            base.setValue(value);
            publish("Text", Text);
        }

        protected override void changed(T value)
        {
            base.changed(value);
            publish("Text", Text);
        }

        protected override string kind { get { return useSegmented ? "segments" : "slider"; } }
    }

    /// <summary>
    /// A level slider whose zero is off.
    /// </summary>
    public class CPLLCSDKExtensionUIToggleSlider<T> : CPLLCSDKExtensionUISlider<T>
    {
        public CPLLCSDKExtensionUIToggleSlider(ICPLLCOwner owner, string name, int order, string units) : base(owner, name, order, units) { }

        protected override string kind { get { return "toggleSlider"; } }
    }

    /// <summary>
    /// A choice from a list of options.
    /// </summary>
    public class CPLLCSDKExtensionUIDropDown : CPLLCSDKExtensionUIValue<string>
    {
        /// <summary>
        /// An empty list makes changed accept any value from the host.
        /// </summary>
        private List<string> available = new List<string>();

        public CPLLCSDKExtensionUIDropDown(ICPLLCOwner owner, string name, int order, CPLLCSDKDeviceSettings settings) : base(owner, name, order)
        {
            value = string.Empty;
        }

        public void setAvailable(List<string> options)
        {
            // A null list becomes empty, which again lets every value through.
            available = options ?? new List<string>();
            publish("Options", string.Join("|", available));
        }

        /// <summary>
        /// Reads the kept choice, or takes the given one when there is none.
        /// </summary>
        public void retrieveAttributes(string fallback)
        {
            retrieveAttributes();
            // The fallback applies only when the kept choice is null or empty.
            if (string.IsNullOrEmpty(value)) value = fallback;
        }

        public override void establishProperties()
        {
            base.establishProperties();
            property("Options", string.Join("|", available));
        }

        /// <summary>
        /// Only listed options are taken from the host.
        /// </summary>
        protected override void changed(string value)
        {
            // Example: with options "Auto" and "Heat", a host value of "Cool" is dropped and the
            // current choice stays.
            if (available.Count > 0 && !available.Contains(value)) return;
            base.changed(value);
        }

        protected override string kind { get { return "dropDown"; } }
    }

    /// <summary>
    /// A fixed number of text lines.
    /// </summary>
    public class CPLLCSDKExtensionUITextDisplay : CPLLCSDKExtensionUIBase
    {
        private readonly string[] lines;

        public CPLLCSDKExtensionUITextDisplay(ICPLLCOwner owner, string name, int order, int count) : base(owner, name, order)
        {
            // A count of 0 or less still gives one line.
            lines = Enumerable.Repeat(string.Empty, Math.Max(1, count)).ToArray();
        }

        public IList<string> Lines { get { return lines; } }

        /// <summary>
        /// Sets the lines in order; lines not given are cleared, extra ones are dropped.
        /// </summary>
        public void setText(string key, params string[] text)
        {
            onConsole?.Invoke("TextDisplay " + key + " " + string.Join(" / ", text ?? new string[0]));
            // Example: with three lines, setText(key, "a") leaves "a", "", ""; null entries are
            // cleared the same way.
            for (int i = 0; i < lines.Length; i++) lines[i] = (text != null && i < text.Length ? text[i] : null) ?? string.Empty;
            // Republishes every line, not only those that changed.
            initializeUI();
        }

        public override void establishProperties()
        {
            // Properties are named Line1 to LineN, counting from 1.
            for (int i = 0; i < lines.Length; i++) property("Line" + (i + 1), lines[i]);
        }

        public override void initializeUI()
        {
            for (int i = 0; i < lines.Length; i++) publish("Line" + (i + 1), lines[i]);
        }

        protected override string kind { get { return "text"; } }
    }

    /// <summary>
    /// A list of text lines of any length, shown at most maximum at a time.
    /// </summary>
    public class CPLLCSDKExtensionUITextList : CPLLCSDKExtensionUIBase
    {
        private readonly int maximum;
        private List<string> lines = new List<string>();

        public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string name, int order, int maximum, bool hasSave, bool hasSequence) : base(owner, name, order)
        {
            // A maximum below 1 is raised to 1.
            this.maximum = Math.Max(1, maximum);
            this.hasSave = hasSave;
            this.hasSequence = hasSequence;
        }

        public IList<string> Lines { get { return lines; } }

        public void setLines(List<string> text)
        {
            // Keeps the first maximum entries in a new list, so with maximum 5 and eight lines
            // only the first five remain, and later changes to the caller's list have no effect.
            lines = (text ?? new List<string>()).Take(maximum).ToList();
            initializeUI();
        }

        public override void establishProperties()
        {
            property("Lines", string.Join("\n", lines));
            property("Count", (long)lines.Count);
        }

        public override void initializeUI()
        {
            publish("Lines", string.Join("\n", lines));
            publish("Count", (long)lines.Count);
        }

        protected override string kind { get { return "textList"; } }
    }

    /// <summary>
    /// A single command button; presses reach onButtonPressed only while it is active and
    /// enabled.
    /// </summary>
    public class CPLLCSDKExtensionUIButton : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Kept apart from the button's own active flag; presses and the Enabled property need both
        /// to be true.
        /// </summary>
        private bool enabled = true;

        public Action onButtonPressed;

        public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string name, int order, CPLLCSDKUIXButton button) : base(owner, name, order)
        {
            Value = button;
        }

        public CPLLCSDKUIXButton Value { get; private set; }

        public static CPLLCSDKExtensionUIButton command(ICPLLCOwner owner, int order, string text, string label)
        {
            // A ready-made action button with the "reset" icon, its text and label taken from the
            // caller.
            return new CPLLCSDKExtensionUIButton(owner, "button", order, new CPLLCSDKUIXButton { key = "button", icon = "reset", text = text, uiText = label, active = true, hasAction = true });
        }

        public void updateUI(string text, string icon, bool active, bool enabled)
        {
            // Changes the CPLLCSDKUIXButton given to the constructor in place, since Value holds
            // that same object.
            Value.text = text;
            Value.icon = icon;
            Value.active = active;
            this.enabled = enabled;
            initializeUI();
        }

        public override void establishProperties()
        {
            property("Text", Value.text);
            property("Icon", Value.icon);
            property("Enabled", Value.active && enabled);
        }

        public override void establishActions()
        {
            // A press reaches onButtonPressed only when the button is active, has an action and is
            // enabled.
            command("Press", args => { if (Value.active && Value.hasAction && enabled) onButtonPressed?.Invoke(); });
        }

        public override void initializeUI()
        {
            publish("Text", Value.text);
            publish("Icon", Value.icon);
            publish("Enabled", Value.active && enabled);
        }

        protected override string kind { get { return "button"; } }
    }

    /// <summary>
    /// The buttons of a list device, numbered from 1 up to number.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly CPLLCSDKDeviceSettings settings;
        protected readonly List<string> items = new List<string>();

        public CPLLCSDKExtensionUIButtonList(CPLLCSDKDeviceSettings settings, string type, int order, string item, int number)
        {
            this.settings = settings;
            Type = type;
            Order = order;
            Item = item;
            // A number below 1 is raised to 1, so the list always has room for at least one
            // button.
            Number = Math.Max(1, number);
        }

        public string Type { get; }
        public int Order { get; }
        public string Item { get; }
        public int Number { get; }
        public IList<string> Items { get { return items; } }

        /// <summary>
        /// Takes the device's buttons, as many as the list has room for.
        /// </summary>
        public void setItems(IEnumerable<string> names)
        {
            items.Clear();
            // Names beyond Number are dropped, and a null sequence clears the list.
            items.AddRange((names ?? new string[0]).Take(Number));
        }

        /// <summary>
        /// The button at a 1-based index, or null outside the list.
        /// </summary>
        public virtual string press(int index)
        {
            // Example: with three items, press(1) gives the first and press(3) the last, while
            // press(0) and press(4) give null.
            return index >= 1 && index <= items.Count ? items[index - 1] : null;
        }
    }

    /// <summary>
    /// A button list where one button at a time is the current mode.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKDeviceSettings settings, string type, int order, string item, int number) : base(settings, type, order, item, number) { }

        /// <summary>
        /// Starts empty, meaning no mode is current until one is set or pressed.
        /// </summary>
        public string Current { get; private set; } = string.Empty;

        /// <summary>
        /// Makes a listed mode current; other texts are ignored.
        /// </summary>
        public void setMode(string mode)
        {
            // Only a listed name becomes current; any other text leaves Current as it was.
            if (items.Contains(mode)) Current = mode;
        }

        public override string press(int index)
        {
            var pressed = base.press(index);
            // A press outside the list returns null and leaves the current mode unchanged.
            if (pressed != null) Current = pressed;
            return pressed;
        }
    }
}
