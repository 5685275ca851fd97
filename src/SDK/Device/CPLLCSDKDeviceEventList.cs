/*
 * Keeps a numbered list of installer-defined events, from 1 to 99 slots, and fires them on
 * request. The constructor creates the screen and optional enable/disable helpers.
 * establishAttributes declares one configuration attribute per slot. RetrieveAttributes reads
 * those attributes into allParameters and valueData, and establishEvents registers a driver event
 * only for slots whose first value is non-empty. Each trigger then fires the event, records it in
 * last, persists it under "UIState" and refreshes the panel titles, so events exist only after
 * RetrieveAttributes has filled the slots.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
  public class CPLLCSDKDeviceEventList : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
  {
    public const int cMaximum = 20;
    /// <summary>
    /// Invoked inside establishAttributes after the built-in attributes and before endExtension, so
    /// any attributes it adds fall inside the same extension block.
    /// </summary>
    public Action addAttributes;
    /// <summary>
    /// Called only after a successful trigger, with the 1-based slot index and that slot's first
    /// value.
    /// </summary>
    public Action<int, string> onEventRaised;
    /// <summary>
    /// When this holds more than one name, every slot is configured as a parameter set. When it is
    /// null or has one element, every slot is a single text string.
    /// </summary>
    public string[] Parameters;

    /// <summary>
    /// Passed to addParameters as the sample shown with each parameter-set attribute; unused in
    /// text mode.
    /// </summary>
    public string Example = string.Empty;
    private int number;
    private Action<string> onDeviceConsole;
    public Action<string, Exception> onException;
    private SOLNOTECBaseDevice device;
    private ICPLLCOwner owner;
    private CPLLCSDKDeviceSettings settings;
    /// <summary>
    /// Label of the most recently fired event in "index-value" form, persisted under the "UIState"
    /// saved key and used as the panel title.
    /// </summary>
    private string last = string.Empty;
    private CPLLCSDKExtensionUIScreen screenSettings;
    private CPLLCSDKExtensionUIEnableDisable statusDevice;
    private string uiHeader = string.Empty;
    /// <summary>
    /// First configured value per slot, 0-based, so slot n sits at n-1; an empty entry means no
    /// event is registered for that slot.
    /// </summary>
    private string[] valueData;
    /// <summary>
    /// Full configured values per slot: a one-element array in text mode, otherwise
    /// Parameters.Length values.
    /// </summary>
    private string[][] allParameters;

    public CPLLCSDKDeviceEventList(
      ICPLLCOwner owner,
      SOLNOTECBaseDevice device,
      int number = 20)
    {
      try
      {
        this.device = device;
        this.owner = owner;
        this.settings = owner.Settings;
        // Clamps the slot count into 1..99, for example 0 becomes 1, 150 becomes 99 and the
        // default 20 stays 20; both arrays are sized to match.
        this.number = Math.Max(1, Math.Min(99, number));
        this.valueData = new string[this.number];
        this.allParameters = new string[this.number][];
        // The status helper exists only when the settings support enable/disable; every later use
        // goes through ?. and RetrieveAttributes treats a missing helper as enabled.
        if (this.settings.hasEnableDisable)
          this.statusDevice = new CPLLCSDKExtensionUIEnableDisable(owner, "triggerDisabled", 0);
        this.screenSettings = new CPLLCSDKExtensionUIScreen(owner, this.device, this.settings, 10);
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("'" + (this.device?.Name) + "' Issue in constructor", ex);
      }
    }

    public Action<string> onConsole
    {
      get
      {
        // Console output is returned when there is no owner or the owner is testing; otherwise the
        // getter yields null and every "onConsole" log call in this class is skipped, although the
        // setter always stores the value.
        return this.owner?.isTesting ?? true ? this.onDeviceConsole : null;
      }
      set
      {
        this.onDeviceConsole = value;
      }
    }

    public int Number => this.number;

    public string Last => this.last;

    public void Dispose()
    {
      this.statusDevice?.Dispose();
      this.screenSettings?.Dispose();
    }

    public void Link()
    {
      try
      {
        this.onConsole?.Invoke(string.Format("{0} Device {1} (b) linked, test = {2}", "CPLLCSDKDeviceEventList.cs", this.device.Name, this.settings.isTesting));
        // Connects the enable/disable helper so state changes reach enableDisableUI.
        CPLLCSDKExtensionBase.linkEnableDisable(this.owner, this.statusDevice, this.device, this.enableDisableUI, this.onDeviceConsole, this.onException, "CPLLCSDKDeviceEventList.cs");
        this.screenSettings.onConsole = this.onDeviceConsole;
        // Appends this handler, keeping any handlers the screen helper already had.
        this.screenSettings.onException += this.onException;
        // updateUIInitialize sets owner.isInitialized, so the following updateUI does not run
        // initialization a second time.
        this.updateUIInitialize();
        this.updateUI();
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("'" + this.device.Name + "' Link issue", ex);
      }
    }

    public void licenseStateChanged(bool state)
    {
      this.onConsole?.Invoke(string.Format("{0} Device {1} licensed = {2}", "CPLLCSDKDeviceEventList.cs", this.device.Name, state));
      this.setDeviceOnline(state);
    }

    private void setDeviceOnline(bool state)
    {
      CPLLCSDKExtensionBase.setOnline(this.owner, this.device, state, this.onConsole, "CPLLCSDKDeviceEventList.cs");
    }

    /// <summary>
    /// Builds the key shared by the slot's configuration attribute and its driver event, for
    /// example 3 gives "triggerEvent3".
    /// </summary>
    private static string index2Name(int index) => string.Format("triggerEvent{0}", index);

    public void establishAttributes(
      DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
    {
      try
      {
        this.onConsole?.Invoke(string.Format("{0} Device {1} (b) attribute, test = {2}, quantity = {3}", "CPLLCSDKDeviceEventList.cs", this.device.Name, this.owner.isTesting, this.number));
        // Everything added up to endExtension below is grouped into one extension, and
        // endExtension applies it through func.
        this.owner.beginExtension(true, false);
        this.screenSettings.establishAttributes();
        this.owner.Configuration.addString("uiImage", "UI Icon", "/html/reset.png", this.settings.iconClose, false, false);
        for (int index = 1; index <= this.number; ++index)
        {
          // Chooses per slot between a parameter-set attribute and a text attribute; hasParameters
          // gives the same answer for every slot.
          if (this.hasParameters())
            this.owner.Configuration.addParameters(CPLLCSDKDeviceEventList.index2Name(index), string.Format("Event Define {0}", index), this.Parameters, this.Example, string.Empty, false);
          else
            this.owner.Configuration.addString(CPLLCSDKDeviceEventList.index2Name(index), string.Format("Event String {0}", index), string.Format("<!-- web: td -->\n  <p>Display text on the panels.</p>\n  <p>If you need quotes use: &amp;quot;</p>\n  <!-- web: / -->\n  <!-- cws: select-td #{{0}}.cr-driver-attribute-textbox-input-main -->\n  {{{{#ifnot {{0}}}}}}\n  {{{{#ifnot _Reserved.DataAvailable}}}}\n  Line 1 goes here try wrapping _Reserved.DataAvailable\n  {{{{/_Reserved.DataAvailable}}}}\n  {{{{#when {{0}} '!=' _Reserved.DataAvailable }}}}\n  No Data Returned.<br/>\n  {{{{/when}}}}<br/>\n  {{{{#when {{0}} '==' _Reserved.DataAvailable }}}}\n  Data returned<br/>\n  {{{{/when}}}}\n  {{{{/ifnot}}}}\n  {{{{#if {{0}}}}}}\n  {{{{text}}}}\n  {{{{/if}}}}\n  {{{{#ifnot {{0}}}}}}\n  This div is hidden until {{0}} is filled out\n  {{{{/ifnot}}}}\n  {{{{#if {{0}}}}}}{{{{#ifnot {{1}}}}}}\n  Line 2 goes here<br/>\n  {{{{/ifnot}}}}{{{{/if}}}}\n  {{{{#if {{0}}}}}}{{{{#if {{1}}}}}}\n  Line 2 goes here and this replaces the 'Line 2 goes here&lt;br/>'\n  {{{{/if}}}}{{{{/if}}}}\n  <!-- web: / -->\n  <!-- cws: / -->\n", index, index), string.Empty, false, false);
        }
        // Declares the saved value that carries last across restarts.
        this.owner.Configuration.addSaved<string>("UIState", string.Empty);
        this.statusDevice?.establishAttributes();
        this.addAttributes?.Invoke();
        this.owner.endExtension(func);
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("'" + this.device.Name + "' Attribute issue", ex);
      }
    }

    public void RetrieveAttributes()
    {
      this.onConsole?.Invoke("'" + this.device.Name + "' Retrieve");
      this.screenSettings?.retrieveAttributes();
      this.uiHeader = this.owner.Configuration.getString("uiImage");
      if (string.IsNullOrWhiteSpace(this.uiHeader))
        this.uiHeader = this.settings.iconClose;
      for (int index = 1; index <= this.number; ++index)
      {
        // In text mode the value is trimmed, null becomes empty, and it is wrapped in a
        // one-element array. For example, "  Movie  " gives ["Movie"] and valueData "Movie".
        // Parameter mode reads Parameters.Length values.
        this.allParameters[index - 1] = !this.hasParameters() ? new string[1]
        {
          (this.owner.Configuration.getString(CPLLCSDKDeviceEventList.index2Name(index)) ?? string.Empty).Trim()
        } : this.owner.Configuration.getParameters(CPLLCSDKDeviceEventList.index2Name(index), this.Parameters.Length);
        this.valueData[index - 1] = this.allParameters[index - 1][0];
      }
      // Restores the last fired event label saved by trigger, falling back to empty.
      this.last = this.owner.Configuration.getSaved<string>("UIState", string.Empty) ?? string.Empty;
      this.statusDevice?.retrieveAttributes();
      // Without a status helper the UI is always shown enabled.
      if (this.statusDevice != null)
      {
        this.enableDisableUI(this.statusDevice.State);
      }
      else
      {
        this.enableDisableUI(true);
      }
    }

    private bool hasParameters()
    {
      // A single-element Parameters array counts as text mode, because one value fits in a plain
      // string.
      return this.Parameters != null && this.Parameters.Length > 1;
    }

    public void establishProperties()
    {
      try
      {
        this.onConsole?.Invoke("'" + this.device.Name + "' Properties");
        this.owner.Base.establishPropertiesUI();
        this.owner.Base.establishPropertiesMain();
        // Publishes propEventQuantity with the value true.
        this.owner.Properties["propEventQuantity"] = new SOLNOTECProperty<bool>(this.owner, "propEventQuantity", null, null, null, null, false, true, false, null, null, null, null, null)
        {
          Value = true
        };
        this.statusDevice?.establishProperties();
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("'" + this.device.Name + "' Properties", ex);
      }
    }

    public void establishActions()
    {
      this.onConsole?.Invoke("'" + this.device.Name + "' Actions");
      this.statusDevice?.establishActions();
      // The UI state action is wired here, but its handler only logs.
      SOLNOTECAction.UI(this.owner, "actionUIState").onExecuted += this.establishUIState;
    }

    public void establishEvents()
    {
      try
      {
        this.onConsole?.Invoke("'" + this.device.Name + "' Events");
        this.statusDevice?.establishEvents();
        for (int index = 1; index <= this.number; ++index)
        {
          string key = CPLLCSDKDeviceEventList.index2Name(index);
          // Removing first means a slot cleared since the last run loses its event; only non-empty
          // slots are added back.
          SOLNOTECEvent.Remove(this.owner, key);
          if (!string.IsNullOrEmpty(this.valueData[index - 1]))
            this.owner.Events[key] = new SOLNOTECEvent(this.owner, key, this.eventIndex2Name(index), true);
        }
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("'" + this.device.Name + "' Events", ex);
      }
    }

    private string eventIndex2Name(int index)
    {
      // For example, index 2 with value "Movie" gives "2-Movie"; index must be 1..number.
      return string.Format("{0}-{1}", index, this.valueData[index - 1]);
    }

    public string[] getValues(int index)
    {
      this.onConsole?.Invoke(string.Format("{0} Device {1} (r) getValue index {2}", "CPLLCSDKDeviceEventList.cs", this.device.Name, index));
      // Out-of-range indexes and slots not yet retrieved both return an empty array rather than
      // null.
      if (index < 1 || index > this.number)
        return new string[0];
      return this.allParameters[index - 1] ?? new string[0];
    }

    public bool trigger(int index)
    {
      this.onConsole?.Invoke(string.Format("{0} Device {1} (r) trigger index {2}, licensed {3}, enabled {4}", "CPLLCSDKDeviceEventList.cs", this.device.Name, index, this.owner.isLicensed, this.owner.isEnabled));
      try
      {
        // The event fires only for an in-range index while the owner is licensed and enabled;
        // otherwise the method returns false.
        if (index < 1 || index > this.number || !this.owner.isLicensed || !this.owner.isEnabled)
          return false;
        string key = CPLLCSDKDeviceEventList.index2Name(index);
        // A slot that was empty when establishEvents ran has no event, so it is rejected here.
        if (!this.owner.Events.ContainsKey(key))
          return false;
        this.owner.Events[key].Trigger();
        // Recorded only after Trigger returns; if Trigger throws, last and the saved state are
        // unchanged and the method returns false.
        this.last = this.eventIndex2Name(index);
        this.owner.Configuration.storeSaved<string>("UIState", this.Last, null);
        // Refreshes the panel titles so they show the event just fired.
        this.establishUIInitialize();
        this.onEventRaised?.Invoke(index, this.valueData[index - 1]);
        return true;
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("'" + this.device.Name + "' Issue Trigger()", ex);
      }
      return false;
    }

    public int trigger(string events)
    {
      this.onConsole?.Invoke("'" + this.device.Name + "' TriggerAll: " + events + " (r)");
      int fired = 0;
      // A null list fires nothing. Each listed number is tried in order, duplicates included, and
      // only successes are counted. For example, with 20 slots, [1, 5, 30] returns 1 if slot 5 is
      // empty, since 30 is out of range.
      foreach (int index in SOLNOTECString.toEvents(events) ?? new List<int>())
      {
        if (this.trigger(index))
          ++fired;
      }
      return fired;
    }

    public void handleInitialization()
    {
      try
      {
        this.onConsole?.Invoke("'" + this.device.Name + "' Initialize UI");
        this.establishUIInitialize();
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("'" + this.device.Name + "' Initialize UI", ex);
      }
    }

    private void establishUIInitialize()
    {
      // The title is the last fired event, or the configured default title before any event has
      // fired.
      string uiTitle = string.IsNullOrEmpty(this.Last) ? this.settings.uiTitle : this.Last;
      this.onConsole?.Invoke("'" + this.device.Name + "' Initialize UI, header = " + this.uiHeader + " title = " + uiTitle);
      // The batched update publishes the four property changes together rather than one at a time.
      using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        ((SOLNOTECProperty<string>) this.owner.Properties["actionUIConfigurationUiProgram"]).Value = this.uiHeader;
        ((SOLNOTECProperty<string>) this.owner.Properties["propUITitleBefore"]).Value = uiTitle;
        ((SOLNOTECProperty<string>) this.owner.Properties["propUITitleAfter"]).Value = uiTitle;
        ((SOLNOTECProperty<string>) this.owner.Properties["propUIResetTitle"]).Value = this.settings.uiTitle;
      }
    }

    public void enableDisableUI(bool state)
    {
      this.onConsole?.Invoke(string.Format("{0} Device {1} disable/enable {2}", "CPLLCSDKDeviceEventList.cs", this.device.Name, state));
      // Disabled state shows the disabled page with a forced message and skips the title refresh
      // below.
      string strData = state ? this.enabledUI() : this.disabledUI();
      string strForceMessage = !state ? "Disabled, cannot be triggered." : string.Empty;
      CPLLCSDKExtensionBase.showUI(this.owner, strData, state, strForceMessage, this.onConsole);
      if (!state)
        return;
      this.establishUIInitialize();
    }

    private string enabledUI()
    {
      this.onConsole?.Invoke(string.Format("{0} Device {1} enabledUI, home = {2} room = {3}", "CPLLCSDKDeviceEventList.cs", this.device.Name, this.settings.hasHome, this.settings.hasRoom));
      // The enabled page is a header, an empty "EventList" page body and a footer.
      return CPLLCSDKUIX.uiHeader(this.settings.hasHome, this.settings.hasRoom, true, true, false) + CPLLCSDKUIX.uiPageBegin("EventList", true) + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter(string.Empty);
    }

    private string disabledUI()
    {
      return CPLLCSDKExtensionBase.disabledUI(this.settings, this.device, this.onConsole, "CPLLCSDKDeviceEventList.cs");
    }

    public void update()
    {
      this.onConsole?.Invoke("'" + this.device.Name + "' Update Property/Value");
      // Online status follows the licence state before updateUI runs its own checks.
      this.setDeviceOnline(this.owner.isLicensed);
      this.updateUI();
    }

    public void updateUIInitialize()
    {
      this.onConsole?.Invoke("'" + this.device.Name + "' UI Init, title: " + this.settings.uiTitle);
      using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
      {
        ((SOLNOTECProperty<string>) this.owner.Properties["propUIResetTitle"]).Value = this.settings.uiTitle;
        this.statusDevice?.initializeUI();
      }
      this.establishUIInitialize();
      this.owner.isInitialized = true;
    }

    public void updateUI()
    {
      this.onConsole?.Invoke(string.Format("{0} Device {1} updateUI error state = {2} and initializing {3} and licensed {4} and enabled {5}", "CPLLCSDKDeviceEventList.cs", this.device.Name, this.owner.Base._hasError, this.owner.initializing, this.owner.isLicensed, this.owner.isEnabled));
      // Nothing is done while the base device reports an error or the owner is still initializing.
      if (this.owner.Base._hasError || this.owner.initializing)
        return;
      this.setDeviceOnline(this.owner.isLicensed);
      // When unlicensed, the device is left offline and initialization is not attempted.
      if (!this.owner.isLicensed)
        return;
      // Initialization runs only once, until something clears owner.isInitialized.
      if (!this.owner.isInitialized)
        this.updateUIInitialize();
    }

    private void establishUIState(string sigName, IDictionary<string, DriverEntityValue> param)
    {
      // The handler has no effect beyond this log line, and it is silent when console output is
      // off.
      this.onConsole?.Invoke("'" + this.device.Name + "' Act->UIState does nothing");
    }
  }
}
