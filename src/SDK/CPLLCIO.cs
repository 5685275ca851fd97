/*
 * Builds a Crestron data-driven configuration screen for a device driver and keeps a typed
 * attribute for each setting in the caller's shared `attributes` dictionary. Every add method
 * registers an attribute and appends a `ConfigurationItemDefinition` to the most recently added
 * step, so `addStep` (or an `establish` method) must run before any item is added. `Update` copies
 * the controller's restored values into the attributes, and the `get` methods read them back.
 * `storeSaved`, `setLive` and the live-value code push changes to the controller, but while
 * `holdSaved` is in effect those changes collect in `saved` until `releaseSaved` sends them in one
 * batch. The error helpers map an error kind to the configuration item ids that should show it,
 * and the address helpers check comma- or space-separated IPv4 lists.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Support;

// Generic SDK interactions

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// Wraps one configuration definition and the attribute dictionary shared with the driver, so
	/// the same keys are used for item ids, attribute lookups and values sent to the controller.
	/// </summary>
	public class CPLLCIO
	{
		/// <summary>
		/// Error kinds used as keys in `errorOptions`. When no mapping exists, each kind is also
		/// used as the item id that receives the error.
		/// </summary>
		public const string cErrAddress		= "ipaddress";
		public const string cErrLogin		= "username";
		public const string cErrToken		= "token";
		public const string cErrURL			= "url";
		/// <summary>
		/// Optional diagnostic sink. Every call site checks it for null, so leaving it unset only
		/// silences the logging.
		/// </summary>
		public Action<String> onConsole		= null;
		/// <summary>
		/// Receives the source description and the exception for failures caught in `Update`,
		/// `storeSaved`, `releaseSaved`, the live-value code and the delayed-store queue.
		/// </summary>
		public Action<String,Exception> onException	= null;
		/// <summary>
		/// Holds the arguments passed to the second constructor, and only for reading transport
		/// items and lookups while `defaultArgs` is built.
		/// </summary>
		private DataDrivenConfigurationControllerArgs args = null;
		private DataDrivenConfigurationControllerArgs defaultArgs = null;
		private ConfigurationStepsDefinition steps = null;
		private Dictionary<String,ICPLLCAttribute> attributes = null;
		/// <summary>
		/// Returns the arguments built around `steps`. Items added after this is read still appear
		/// in it, because the same steps object is referenced.
		/// </summary>
		public DataDrivenConfigurationControllerArgs Args { get { return defaultArgs; } }
		private DataDrivenConfigurationController controller = null;
		/// <summary>
		/// Assigning a controller immediately tries to push registered live values to it, so live
		/// items get their current text as soon as a controller exists.
		/// </summary>
		public DataDrivenConfigurationController ConfigurationController
		{
			get { return controller; }
			set 
			{ 
				controller = value;
				notifyLiveValues();
			}
		}
		/// <summary>
		/// Ordinal set of every attribute key that has arrived through `Update`. It is locked
		/// because `wasReceived` may be called from other threads.
		/// </summary>
		private readonly HashSet<String> received = new HashSet<String>(StringComparer.Ordinal);
		/// <summary>
		/// Applies a batch of stored or edited values from the controller to the matching
		/// attributes. Keys with no registered attribute are ignored. Keys that have a held local
		/// change in `saved` are skipped, so the pending value is not overwritten by the older one.
		/// Afterwards `restored` becomes true, which allows `storeSaved` to notify the controller,
		/// and all attributes are logged in key order.
		/// </summary>
		public void Update( IDictionary<String,DriverEntityValue?> values )
		{
			if( onConsole != null )
				onConsole.Invoke(string.Format("Update({0})", (values == null)?null:(int?)values.Count));
			try 
			{
				// Clears every attribute's `Changed` flag before applying the batch. Any flag
				// raised afterwards therefore reflects only this call.
				foreach( var attrib in attributes )
					attrib.Value.Changed = false;

				foreach( var property in values )
				{
					if( !attributes.ContainsKey(property.Key) )
						continue;

					lock(received)
						received.Add(property.Key);

					// The hold check and the `saved` lookup are done under the same lock used by
					// `holdSaved`, `releaseSaved` and `storeSaved`, so a release cannot slip in
					// between them.
					bool holding;
					lock(saved)
						holding = isHolding && saved.ContainsKey(property.Key);
					if (holding)
					{
						if (onConsole != null)
							onConsole("holding " + property.Key + " for new connection");
						continue;
					}
						
					// Dispatches on the attribute's declared type so `Set<T>` can cast it to the
					// matching generic attribute. A type not listed here leaves the attribute
					// unchanged.
					switch( attributes[property.Key].Type )
					{
					case PropertyTypes.String:
						Set<String>( property.Key, property.Value );
						break;
					case PropertyTypes.Double:
						Set<Double>( property.Key, property.Value );
						break;
					case PropertyTypes.Int16:
						Set<Int16>( property.Key, property.Value );
						break;
					case PropertyTypes.Int32:
						Set<Int32>( property.Key, property.Value );
						break;
					case PropertyTypes.Int64:
						Set<Int64>( property.Key, property.Value );
						break;
					case PropertyTypes.Boolean:
						Set<Boolean>( property.Key, property.Value );
						break;
					}
				}
				// Set even when the batch was empty or every key was unknown, so the first
				// `Update` call is what enables controller notifications after the second
				// constructor.
				restored = true;
				foreach( var key in attributes.Keys.OrderBy(k => k) )
				{
					if( onConsole != null )
						onConsole( string.Format("{0}",attributes[key]) );
				}
			}
			catch( Exception ex )
			{
				if( onException != null )
					onException("Configurator::Update(Dictionary)", ex);
			}
		}
		/// <summary>
		/// Tells a caller whether the controller ever supplied a value for a key, which
		/// distinguishes a stored value from a default. A null key is looked up as the empty
		/// string.
		/// </summary>
		public bool wasReceived( string key )
		{
			lock(received)
				return received.Contains( key ?? string.Empty );
		}
		/// <summary>
		/// Converts one entity value into the attribute's type T. It tries a direct read first,
		/// then a string converted with the invariant culture, then a double converted. For
		/// example, a string "42" into an Int32 attribute becomes 42, and a double 3.7 into an
		/// Int32 becomes 4 through `Convert` rounding. A string such as "abc" for a number throws
		/// inside the try, is logged and leaves the old value.
		/// </summary>
		private void Set<T>( String key, DriverEntityValue? value )
		{
			// This cast runs before the try, so an attribute whose generic type differs from T
			// throws into `Update`'s handler and ends that batch.
			SOLNOTECAttribute<T> p = (SOLNOTECAttribute<T>)attributes[key];
			// A null entity value clears a string attribute to empty. Any other type keeps its
			// previous value.
			if( value is null )
			{
				if( typeof(T) == typeof(String) )
					p.Value = (T)(Object)string.Empty;
				return;
			}
			try
			{
				T t = default;
				String s = null;
				Double d = 0;
				if(      value.Value.TryGetValue          (ref t) )
					p.Value = t;
				else if( value.Value.TryGetValue       (ref s) && s != null )
					p.Value = (T)Convert.ChangeType(s,typeof(T),CultureInfo.InvariantCulture);
				else if( value.Value.TryGetValue       (ref d) )
					p.Value = (T)Convert.ChangeType(d,typeof(T),CultureInfo.InvariantCulture);
			}
			catch( Exception )
			{
				if( onConsole != null )
					onConsole(string.Format("Unable to set {0} to {1} as {2}",key,value.Value,typeof(T).Name));
			}
		}
		public void Dump()
		{
			foreach( var key in attributes.Keys.OrderBy(k => k) )
			{
				if( onConsole != null )
					onConsole( string.Format("{0}",attributes[key]) );
			}
		}
		/// <summary>
		/// Appends a step and links the previous step's `NextStep` to it, so steps run in the order
		/// they were added. The first step added becomes `FirstStep`. Items added afterwards go
		/// into this step until the next `addStep` call.
		/// </summary>
		public ConfigurationStepDefinition addStep( String step )
		{
			if( steps.Steps.Count == 0 )
				steps.FirstStep = step;
			var stepDefinition = new ConfigurationStepDefinition
			{
				Items = new List<String>(), 
				StepId = step, 
				NextStep = null
			};
			steps.Steps.Add(stepDefinition);
			var count = steps.Steps.Count;
			if( count == 1 )
				steps.FirstStep = step;
			else
				steps.Steps[count-2].NextStep = step;
			return stepDefinition;
		}
		/// <summary>
		/// Starts the connectivity step with a host field and a port limited to 1 through 65535.
		/// Address errors are mapped back onto the host field itself.
		/// </summary>
		public void establishIP( String ipAddress, int ipPort )
		{
			addStep("connectivity");

			addString( cErrAddress, "IP/host name", "IP/host name", ipAddress, "Connectivity" );
			errorsOn( cErrAddress, cErrAddress );
			var ipp = addNumber( "ipport", "IP port", "IP port", ipPort, "Connectivity" );
			ipp.MaxValue = 65535;
			ipp.MinValue = 1;
		}
		/// <summary>
		/// When login is required, the username is placed in Connectivity and the password in
		/// Login, and both are marked required. Otherwise both are optional. Username-kind errors
		/// are mapped to both fields, so a rejected login highlights each of them.
		/// </summary>
		public void establishIP( String ipAddress, int ipPort, String username, String password, bool loginRequired = true  )
		{
			establishIP( ipAddress, ipPort );

			var usage  = loginRequired ? "Connectivity" : "Optional";
			var pusage = loginRequired ? "Login"        : "Optional";
			var u = addString(cErrLogin,   "Device username", "Device username", username, usage  );
			var p = addString("password",  "Device password", "Device password", password, pusage );
			if( u != null )
				u.Required = loginRequired;
			if( p != null )
				p.Required = loginRequired;
			errorsOn(cErrLogin, cErrLogin, "password");
		}
		
		/// <summary>
		/// Password-only variant: username-kind errors are mapped to the password field alone,
		/// because no username item exists.
		/// </summary>
		public void establishIPPassword( String ipAddress, int ipPort, String password, bool required = true  )
		{
			if( onConsole != null )
				onConsole(string.Format("ip={0}, port={1}, required={2}",ipAddress,ipPort,required));
			establishIP( ipAddress, ipPort );
			var p = addString("password",  "Device password", "Device password",  password,   required?"Login":"Optional" );
			if( p != null )
				p.Required = required;
			errorsOn(cErrLogin, "password");
		}
		/// <summary>
		/// Choice lists offered to the serial items as `AvailableValues`. The baud, data-bit and
		/// stop-bit defaults passed in are formatted as text and should match one of these entries.
		/// </summary>
		private static readonly string[] serialProtocols  = new string[] { "RS232", "RS422", "RS485" };
		private static readonly string[] serialBauds      = new string[] { "300", "600", "1200", "1800", "2400", "3600", "4800", "7200", "9600", "14400", "19200", "28800", "38400", "57600", "115200" };
		private static readonly string[] serialDataBits   = new string[] { "7", "8" };
		private static readonly string[] serialStopBits   = new string[] { "1", "2" };
		private static readonly string[] serialParities   = new string[] { "None", "Even", "Odd", "Mark" };
		private static readonly string[] serialHardware   = new string[] { "None", "RTS", "CTS", "RTSCTS" };
		private static readonly string[] serialSoftware   = new string[] { "None", "XON", "XONT", "XONR" };
		private static readonly string[] serialNoChoices  = new string[0];
		/// <summary>
		/// Builds the serial connectivity step. Only the port item is required and editable, and it
		/// is the only one marked persistent because `Persistent` follows `required`. The protocol,
		/// baud, bits, parity and handshake items are read-only with fixed choices.
		/// </summary>
		public void establishSerial( long baud = 9600, long databits = 8, long stopbits = 1, String parity = "None" )
		{
			addStep("connectivity");

			addString(CPLLCIO.cErrAddress, "Connection port",    string.Empty, "Connectivity", true,  false, serialNoChoices );
			addString("portprotocol",      "Protocol",           "RS232",      "Connectivity", false, true,  serialProtocols );
			addNumber("portbaud",          "Baud rate",          baud,         "Connectivity", false, true,  serialBauds );
			addNumber("portbits",          "Data bits",          databits,     "Connectivity", false, true,  serialDataBits );
			addNumber("portstop",          "Stop bits",          stopbits,     "Connectivity", false, true,  serialStopBits );
			addString("portpar",           "Parity",             parity,       "Connectivity", false, true,  serialParities );
			addString("porthardware",      "Hardware handshake", "None",       "Connectivity", false, true,  serialHardware );
			addString("portsoftware",      "Software handshake", "None",       "Connectivity", false, true,  serialSoftware );
		}
		/// <summary>
		/// Puts the licensing items in their own step so they appear as a separate page.
		/// </summary>
		public void establishLM(String url = "https://SOLNOTEC.example" )
		{
			addStep("licensing");
			addLM(url);
		}
		private bool hasLM = false;		
		/// <summary>
		/// Adds the licensing link button and a licence-code text field once. `hasLM` turns
		/// repeated calls into no-ops, whether they come from here or from `establishLM`.
		/// </summary>
		public void addLM(String URL = "https://SOLNOTEC.example" )
		{
			if( onConsole != null )
				onConsole(string.Format("addLM({0}) added={1}",URL,hasLM));

			if( hasLM )
				return;
			hasLM = true;
			addURL("lm-licencing",       "Product licensing", "Use this link to login to the SOLNOTEC platform", URL, "Open" );
			addString("lm-licence-code", "License code",      "The license code from the licensing site",     string.Empty, false, false );
		}
		public void addCrestronIcons()
		{
			addURL("crestron-icons", "Crestron Icons", "Universal icon library", "https://apps.crestron.com/supplypanel/icons", "Show" );
		}
		/// <summary>
		/// Adds required home and room booleans that choose which screens show the device.
		/// </summary>
		public void addScreen( bool home = false, bool room = true, bool dummy = false)
		{
			addBoolean("ui-home", "", "Include on home screens", home, true, false);
			addBoolean("ui-room", "", "Include on room screens", room, true, false);
		}
		public void addClick(bool click = true )
		{
			addBoolean("ui-click", "Include a Click button", "Set whether to include a Click button on the user interface", click, true, false );
		}
		public void addTileOnly(bool onlyTile = false)
		{
			addBoolean("ui-only-tile", "Only include the tile", "Set whether to only include the tile or the popup menus as well", onlyTile, true, false);
		}
		public void addFeedback(bool click = false )
		{
			addBoolean("ui-feedback", "Include feedback buttons", "Set whether to include feedback buttons on the user interface", click, true, false );
		}
		/// <summary>
		/// The text is used as written in the title and lowercased in the description. The call
		/// also registers the hidden auto-close value through `addSaveAutoClose`, which starts at
		/// 5.
		/// </summary>
		public void addAuto( string text, bool auto = false )
		{
			addBoolean("ui-height-auto", "Auto "+text, "Set whether to "+text.ToLower()+" auto size or manually size", auto , true, false);
			addSaveAutoClose();
		}
		/// <summary>
		/// Both transition items hold whole seconds, are required and carry no min or max.
		/// </summary>
		public void addTransition( int open = 5, int close = 5 )
		{
			addNumber("ui-transition-open",  "Opening transition", "Enter the number of additional seconds for the transition", open );
			addNumber("ui-transition-close", "Closing transition", "Enter the number of additional seconds for the transition", close );
		}
		public void addShadeTransition( int seconds = 5 )
		{
			if( onConsole != null )
				onConsole(string.Format("initialising shade transition to {0}",seconds));
			addNumber("shade-tilt-transition", "Shade transition time", "Seconds to transition shade", seconds );
		}
		public void addDrapeType( String value )
		{
			if( onConsole != null )
				onConsole("initialising drape type to " + value );
			// Offers three fixed drape modes. The given value becomes both the default and the
			// current selection.
			addList("ui-drape-type", "Drape type", "Open and close drapes with arrows or tilt if they are a double drape", value , new string[] { "Traditional", "Open Close", "Tilt" }, false );
		}
		public void addStop(bool stop = false, bool required = true)
		{
			addBoolean("ui-stop", "Include a Stop button", "Set whether to include a Stop button on the user interface", stop, required, false );
		}

		/// <summary>
		/// Adds the title item only when the text is non-empty after a leading caret is stripped.
		/// </summary>
		public void addControlsTitle(string title )
		{
			string translated = checkTranslation(title);
			if( !String.IsNullOrEmpty(translated) )
				addString("controls-title", "Display title", "Label on controls popup", translated, true, false );
		}
		
		/// <summary>
		/// Shared by the open, close and stop helpers: `o`, `c` and `s` are the item ids for icon,
		/// text and UI type, and `uiFeedback` labels them. Each item is added only if its value is
		/// non-empty after `checkTranslation`, so passing an empty string or just "^" omits that
		/// item.
		/// </summary>
		private void addControls( string o, string c, string s, string icon, string text, string ui, string uiFeedback )
		{
			if( onConsole != null )
				onConsole("Adding controls to " + uiFeedback);
			string translatedIcon = checkTranslation(icon);
			string translatedText = checkTranslation(text);
			string translatedUI   = checkTranslation(ui);
			if( !String.IsNullOrEmpty(translatedIcon) )
				addString(o, uiFeedback + " icon", "Enter icon name or URL to " + uiFeedback, translatedIcon, true, false );
			if( !String.IsNullOrEmpty(translatedText) )
				addString(c, uiFeedback + " text", "Enter text for " + uiFeedback + " button", translatedText, true, false );
			if( !String.IsNullOrEmpty(translatedUI) )
				addString(s, uiFeedback + " behaviour", "Enter UI type for " + uiFeedback, translatedUI, true, false );
		}
		public void addControlsOpen( string icon, string text, string ui, string uiFeedback )
		{
			this.addControls("controls-open-icon","controls-open-text","controls-open-ui", icon, text, ui, uiFeedback);	
		}
		public void addControlsClose( String icon, String text, String ui, String uiFeedback )
		{
			this.addControls("controls-close-icon","controls-close-text","controls-close-ui", icon, text, ui, uiFeedback);	
		}
		public void addControlsStop( string icon, string text, string ui, string uiFeedback )
		{
			this.addControls("controls-stop-icon","controls-stop-text","controls-stop-ui", icon, text, ui, uiFeedback);	
		}

		/// <summary>
		/// Removes one leading caret and returns null or empty input as an empty string. For
		/// example, "^Open" gives "Open", "Open" stays "Open", and "^" gives an empty string.
		/// </summary>
		public static String checkTranslation( String data )
		{
			if( String.IsNullOrEmpty(data) )
				return string.Empty;
			if( data[0] != '^' )
				return data;
			return data.Substring(1);
		}

		/// <summary>
		/// Calls that pass exactly four arguments bind to this overload rather than the next one,
		/// because C# prefers the candidate that needs no default values filled in. A min or max of
		/// 0 leaves that limit unset.
		/// </summary>
		public void addPolling( int seconds = 0, int min = 0, int max = 0, bool enabled = false )
		{
			addBoolean( "polling",  "Enable polling", "Turn on polling for inputs and outputs", enabled, false, false );
			addNumber ( "pollingseconds",   "PollingSeconds",     "Enter the seconds between polling.  0 for none", seconds, min, max, false, false );
		}
		/// <summary>
		/// Same items as the overload above, with custom help texts and an alternative id for the
		/// seconds item. The boolean keeps the id "polling", which `getPollingSeconds` checks.
		/// </summary>
		public void addPolling( int seconds, int min, int max, bool enabled, String enabledHelp = null, String secondsHelp = null, String secondsId = null )
		{
			if( onConsole != null )
				onConsole("addPolling("+seconds+","+min+","+max+","+enabled+","+secondsId+")");
			addBoolean( "polling", "Enable polling", enabledHelp ?? "Turn on polling for inputs and outputs", enabled, false, false );
			addNumber ( secondsId ?? "pollingseconds", "PollingSeconds", secondsHelp ?? "Enter the seconds between polling.  0 for none", seconds, min, max, false, false );
		}
		/// <summary>
		/// Fallback interval recorded by `addPollingSeconds`, used when the configured seconds
		/// value is zero or negative.
		/// </summary>
		private int pollingSeconds = 0;
		public void addPollingSeconds( int seconds, int min, int max, String secondsHelp = null, String secondsId = null )
		{
			if( onConsole != null )
				onConsole("addPollingSeconds("+seconds+","+min+","+max+","+secondsId+")");
			pollingSeconds = seconds;
			addNumber ( secondsId ?? "pollingseconds", "PollingSeconds", secondsHelp ?? "Enter the seconds between polling.  0 for none", seconds, min, max, false, false );
		}
		/// <summary>
		/// Reads the seconds only when no "polling" switch exists or the switch is on, otherwise
		/// starts from 0. A non-positive result falls back to `pollingSeconds` if that is positive,
		/// and the final value is never negative. For example, with polling off and
		/// `pollingSeconds` 30, the result is 30.
		/// </summary>
		public int getPollingSeconds( String secondsId = null )
		{
			bool useSecs = !attributes.ContainsKey("polling") || getBool("polling");
			int seconds = (useSecs)?(int)getLong(secondsId ?? "pollingseconds"):0;
			if( seconds <= 0 && pollingSeconds > 0 )
				seconds = pollingSeconds;
			if( onConsole != null )
				onConsole(string.Format("getPollingSeconds({0})=>{1}",useSecs,seconds));
			return Math.Max(0,seconds);
		}
		/// <summary>
		/// Clamps the device's polling range before adding items. For example, with min 0, max 0
		/// and seconds 10, min becomes 1, max becomes 1 and seconds falls outside the range, so 1
		/// is used. These non-zero limits are then written to the item.
		/// </summary>
		public void addPolling( SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, bool enabled = false )
		{
			if( onConsole != null )
				onConsole(string.Format("addPolling device(seconds {0},min {1},max {2})",device.pollingSeconds,device.pollingMin,device.pollingMax));
			int min = Math.Max(1,device.pollingMin);
			int max = Math.Max(min,device.pollingMax);
			int secs = (device.pollingSeconds < min || device.pollingSeconds > max)?min:device.pollingSeconds;
			addPolling( secs, min, max, enabled );
		}
		public void addTempScale(bool platform,  string help = null )
		{
			if( onConsole != null )
				onConsole(string.Format("addTempScale platform={0}",platform));
			help = help ?? (platform?"Select temperature scale":"Select temperature scale for this device");
			addList("display-scale", "Temperature Scale", help, "Celsius", new string[]{"Celsius","Fahrenheit","Temperature"}, false );
		}
		public void addAsLight(bool value = false )
		{
			if( onConsole != null )
				onConsole(string.Format("addAsLight({0})",value));
			addBoolean("display-all-light", "Add outputs as lights", "Enable adding outputs as lights", value, false, false );
		}
		/// <summary>
		/// Registers a hidden string attribute, starting empty, that the driver stores and reads
		/// itself.
		/// </summary>
		public void addAsLights()
        {
			if( onConsole != null )
				onConsole("addAsLights() string");
			this.addSaved<String>("display-all-light-for",String.Empty);
		}
		public void addNativeShades()
		{
			if( onConsole != null )
				onConsole("addNativeShades bool");
			addBoolean("native-shades", "Include shade options", "Enable adding options from shades which are not generally supported by SIMPL Windows", false, false, false );
		}
		public void addNativeFans()
		{
			if( onConsole != null )
				onConsole("addNativeFans string");
			addBoolean("native-fans", "Include fans options", "Enable adding options which are not NOT generally supported by SIMPL Windows", false, false, false );
		}
		public void addNativeSensors()
		{
			if( onConsole != null )
				onConsole("addNativeSensors string");
			addBoolean("native-sensors", "Include sensor options", "Enable adding options from sensors which are not NOT generally supported by SIMPL Windows", false, false, false );
		}
		public void addNativePools()
		{
			if( onConsole != null )
				onConsole("addNativePools string");
			addBoolean("native-pools", "Include pool options", "Enable adding options from pools which are not NOT generally supported by SIMPL Windows", false, false, false );
		}
		public void addNativePower()
		{
			if( onConsole != null )
				onConsole("addNativePower string");
			addBoolean("native-power", "Include projector options", "Enable adding options from projectors which are not NOT generally supported by SIMPL Windows", false, false, false );
		}
		public void addNativeSecurity()
		{
			if( onConsole != null )
				onConsole("addNativeSecurity string");
			addBoolean("native-security", "Attempt use of alarm options", "Enable experimental adding options from alarms which are not NOT generally supported by SIMPL Windows", false, false, false );
		}
		public void addListName()
		{
			if( onConsole != null )
				onConsole("addListName string");
			addString("list-name", "List name", "Enter the name of the list (or array) available from the ask until you need it", string.Empty, false, false );
		}
		/// <summary>
		/// The pin code is a string item that starts empty. Its size item defaults to 10 and is
		/// required.
		/// </summary>
		public void addPinCode(bool isRequired = false)
		{
			addString("display-code",      "Pin code",     "Used to unlock senstive functions",  string.Empty, isRequired, false );
			addNumber("display-code-size", "Pin code size", "The number of digits in the code", 10, true, false );
		}
		/// <summary>
		/// Gates controller notifications in `storeSaved`. The first constructor sets it to true
		/// immediately. The second leaves it false until the first `Update` call.
		/// </summary>
		private bool restored = false;
		public bool isRestored { get { return restored; } }
		/// <summary>
		/// While true, `storeSaved` and `processLive` queue values in `saved` instead of notifying,
		/// and `Update` skips keys queued there.
		/// </summary>
		private bool hold = false;
		public bool isHolding { get { return hold; } }
		/// <summary>
		/// Sets the flag under the `saved` lock so it is ordered with readers that test `isHolding`
		/// inside the same lock.
		/// </summary>
		public void holdSaved()
		{
			if (onConsole != null)
				onConsole("holdSaved()");
			lock (saved)
				hold = true; 
		}
		/// <summary>
		/// Ends holding and sends every queued value in one notification. The target is the
		/// controller recorded while holding, or the current one. The queue is copied and cleared
		/// under the lock, but the send happens outside it, so a slow controller cannot block
		/// `storeSaved` or `Update`. Nothing is sent if the queue is empty.
		/// </summary>
		public void releaseSaved()
		{
			if (onConsole != null)
				onConsole("releaseSaved()");
			try 
			{	// accumulated and then send outside the lock in-case send stalls
				List<KeyValuePair<String, DriverEntityValue?>> values;
				DataDrivenConfigurationController target;
				lock (saved)
				{
					hold = false;
					values = saved.ToList();
					target = holdController ?? ConfigurationController;
					saved.Clear();
				}
				if (values.Count > 0)
					target?.NotifyValuesChanged(values);
			}
			catch (Exception ex)
			{
				if (onException != null)
					onException("releaseSaved()",ex);
			}
		}
		/// <summary>
		/// `addData` creates the hidden item and a fresh attribute, and the start value is then
		/// written into that attribute so it can be read before any `Update` call.
		/// </summary>
		public void addSaved<T>( String key, T start )
		{
			this.addData<T>( key, start );
			((SOLNOTECAttribute<T>)attributes[key]).Value = start;
		}
		/// <summary>
		/// Reads the attribute as T or returns the given default when the key is absent. An
		/// attribute of another generic type throws `InvalidCastException`.
		/// </summary>
		public T getSaved<T>(String key, T value)
		{
			return getValue<T>(key,value);
		}
		/// <summary>
		/// Values queued while holding, keyed by item id. The same dictionary serves as the lock
		/// object for all hold state.
		/// </summary>
		private readonly Dictionary<String, DriverEntityValue?> saved = new Dictionary<string, DriverEntityValue?>();
		/// <summary>
		/// Controller chosen by the most recent held store or live batch, used by `releaseSaved`
		/// ahead of `ConfigurationController`.
		/// </summary>
		private DataDrivenConfigurationController holdController = null;
		/// <summary>
		/// Updates the local attribute and then notifies the controller with a single converted
		/// value. Storing a value equal to the current one does nothing. Before `restored` only the
		/// attribute changes. While holding, the value is queued instead of sent. A missing key, or
		/// an attribute of a different type, skips the local update but still notifies. For
		/// example, storing true into "device-state" when it is already true returns immediately.
		/// </summary>
		public void storeSaved<T>(String key, T value, DataDrivenConfigurationController controller = null)
		{
			try
			{
				SOLNOTECAttribute<T> attrib = attributes.TryGetValue(key, out var a) ? a as SOLNOTECAttribute<T> : null;
				if (attrib != null && object.Equals(attrib.Value, value))
					return; // Don't take action on no actual change
				if (attrib != null)
					attrib.Value = value;
				if (onConsole != null)
					onConsole(string.Format("storeSaved({0},{1}) restored={2}", key, value, isRestored));
				if (!isRestored)
					return;
				lock (saved)
				{
					if (isHolding)
					{
						// A later store to the same key while holding replaces the earlier queued
						// value, so only the newest one is sent on release.
						saved[key] = SOLNOTECEntityConvert.toValue((Object)value,null);
						holdController = controller ?? ConfigurationController;
						return;
					}
				}
				(controller??ConfigurationController)?.NotifyValuesChanged(new List<KeyValuePair<String, DriverEntityValue?>>{new KeyValuePair<string, DriverEntityValue?>(key,SOLNOTECEntityConvert.toValue((Object)value,null))});
			}
			catch (Exception ex)
			{
				if (onException != null)
					onException("storeSaved(" + key,ex);
			}
		}
		
		/// <summary>
		/// Hidden persistent values with fixed ids and starting values. The matching update methods
		/// below write them through `storeSaved`.
		/// </summary>
		public void addSaveEnabled()
		{
			addSaved("device-enabled",       true);
		}
		public void addSavePinCode()
		{
			addSaved("device-code",          "1234");
		}
		public void addSaveState()
		{
			addSaved("device-state",         false);
		}
		public void addSaveAutoClose()
		{
			addSaved("device-close",         5L);
		}
		
		public void updateSaveEnabled(bool state)
		{
			storeSaved("device-enabled", state);
		}
		public void updateSavePinCode(string code)
		{
			storeSaved("device-code",    code);
		}
		public void updateSaveState(bool state)
		{
			storeSaved("device-state",   state);
		}
		public void updateSaveAutoClose(long units)
		{
			storeSaved("device-close",   units);
		}

		/// <summary>
		/// Prefixes the value with an owner and a newline, so one slot can record which owner wrote
		/// it.
		/// </summary>
		public void storeSavedFor(String key, String owner, String value, DataDrivenConfigurationController controller = null)
		{
			if( onConsole != null )
				onConsole("storeSaved("+key+","+owner+")");
			storeSaved(key,owner+'\n'+value,controller);
		}
		/// <summary>
		/// Returns the part after the first newline only when the part before it matches the owner,
		/// ignoring case. For example, a stored "Lounge\n3" gives "3" for owner "lounge" and an
		/// empty string for "Kitchen". A value with no newline, or with an empty owner, also gives
		/// an empty string.
		/// </summary>
		public String getSavedFor(String key,String owner)
		{
			if( onConsole != null )
				onConsole("getSaved("+key+","+owner+")");
			string v = getSaved(key,string.Empty)?? string.Empty;
			int p = v.IndexOf('\n');
			if( p <= 0 || !v.Substring(0,p).Equals(owner,StringComparison.OrdinalIgnoreCase) )
				return string.Empty;
			return v.Substring(p+1);
		}
		/// <summary>
		/// Newest value requested per key through `storeSavedLater`, readable at once even before
		/// the queued store has run.
		/// </summary>
		private readonly Dictionary<String,String> newest = new Dictionary<string, string>();
		private PCQueue<System.Action> newestQueue = null;
		/// <summary>
		/// Set by `stopSavedLater` so a queue is never created after shutdown has been requested.
		/// </summary>
		private bool newestStarted = false;
		/// <summary>
		/// Records the value as newest immediately, then defers the real `storeSaved` to a
		/// background queue that is created on first use. Key, value and controller are copied into
		/// locals for the closure. If no queue exists or `TryEnqueue` refuses the action, the value
		/// is stored synchronously instead.
		/// </summary>
		public void storeSavedLater(String key, String value, DataDrivenConfigurationController controller = null)
		{
			String key_ = key;
			if( onConsole != null )
				onConsole("storeSavedLater("+key_+")");
			String value_ = value ?? string.Empty;
			DataDrivenConfigurationController refController = controller;
			Action update = () =>
				{
					if( onConsole != null )
						onConsole("storeSavedUpdate("+key_+","+value_+")");
					storeSaved(key_,value_,refController);
				};
			PCQueue<System.Action> queue;
			lock(newest)
			{
				newest[key_] = value_;
				if( newestQueue == null && !newestStarted )
				{
					newestQueue = new PCQueue<System.Action>("queue-stored",System.Threading.ThreadPriority.Normal,100);
					newestQueue.onException = (source,ex) =>
						{
							if( onException != null )
								onException(source,ex);
						};
					// Each dequeued item is the closure built above, so running it performs the
					// deferred `storeSaved` on the queue's thread.
					newestQueue.onDequeued = (s) => s.Invoke();
				}
				queue = newestQueue;
			}
			if( queue == null || !queue.TryEnqueue(update) )
				this.storeSaved<String>(key_,value_,refController);
		}
		/// <summary>
		/// Prefers the value most recently passed to `storeSavedLater` over the attribute. That
		/// value stays in `newest` after the deferred store runs, so this never returns an older
		/// value for that key.
		/// </summary>
		public String getSavedNewest(String key)
		{
			if( onConsole != null )
				onConsole("getSavedNewest("+key+")");						
			lock(newest)
			{
				String value;
				if( newest.TryGetValue(key,out value) )
					return value;
			}
			return getSaved<String>(key,string.Empty)??string.Empty;
		}
		/// <summary>
		/// Blocks further queue creation and stops any existing queue. After this,
		/// `storeSavedLater` falls back to synchronous stores whenever enqueueing fails.
		/// </summary>
		public void stopSavedLater()
		{
			if( onConsole != null )
				onConsole("stopSavedLater()");						
			PCQueue<System.Action> queue;
			lock(newest)
			{
				queue = newestQueue;
				newestStarted = true;
			}
			queue?.Stop(true);
		}		

		/// <summary>
		/// Registers hidden defaults only for UI keys that no earlier call such as `addScreen` or
		/// `addClick` has added, so visible items keep their definitions.
		/// </summary>
		public void addMissingUI(bool home = false, bool room = true, bool click = false, bool feedback = false, bool tile = false )
		{
			this.addMissingIfPresent<bool>("ui-home", home );
			this.addMissingIfPresent<bool>("ui-room", room );
			this.addMissingIfPresent<bool>("ui-click", click );
			this.addMissingIfPresent<bool>("ui-feedback", feedback );
			this.addMissingIfPresent<bool>("ui-only-tile", tile );
		}
		private void addMissingIfPresent<T>( String key, T value ) {
			if( !attributes.ContainsKey(key) )
				this.addData<T>( key, value );	
        }
		/// <summary>
		/// Uses the titles as item ids, so username-kind errors are mapped onto these two ids
		/// rather than onto "username" and "password".
		/// </summary>
		public void addLogin( String username = "", String password = "", String udesc = "Username", String pdesc = "Password", bool required = true )
		{
			addString("Device username", "Device username", udesc, username, required, false );
			addString("Device password", "Device password", pdesc, password, required, false );
			errorsOn(cErrLogin, "Device username", "Device password");
		}

		public void establishLMRequired()
		{
			// Adds a step containing only an informational message box, with no value or value
			// type.
			addStep("licence");
			addMessageBox("licence", "This product requires a licence" , "This product requires a valid licence.  Check the support login within the SIMPL for how to obtain the licence.");
		}

		public void establishDevelopedBy()
		{
			addStep("developedby");
			addDevelopedBy();			
		}
		private static string developedBy     = "Developed by SOLNOTEC";
		private static string developedByLink = "https://SOLNOTEC.example";
		public void addDevelopedBy()
		{
			addURL("developed-by", "Design by", developedBy, developedByLink, "Open" );
		}
		/// <summary>
		/// Stores the value as "true" or "false" text with value type "Boolean". Any usage context
		/// other than Optional is not available through this overload.
		/// </summary>
		public ConfigurationItemDefinition addBoolean( String id, String title, String description, bool value, bool required = true, bool masked = false )
		{
			attributes[id] = new SOLNOTECAttribute<bool>(id){Value=value, Changed = false};		
			return addConfigurationItem( id, title, description, value?"true":"false", "Boolean", "Optional", required, masked );
		}
		/// <summary>
		/// A min or max of 0 is treated as "no limit", so a zero bound cannot be set here. The
		/// attribute is registered as long, which `getLong` and `getPollingSeconds` rely on.
		/// </summary>
		public ConfigurationItemDefinition addNumber( String id, String title, String description, int value, int min, int max, bool required = true, bool masked = false )
		{
			attributes[id] = new SOLNOTECAttribute<long>(id){Value=value, Changed = false};		
			var definition = addNumber( id, title, description, value, required, masked );
			if( max != 0 )
				definition.MaxValue = max;
			if( min != 0 )
				definition.MinValue = min;
			return definition;
		}
		public ConfigurationItemDefinition addNumber( String id, String title, String description, int value, bool required = true, bool masked = false )
		{
			attributes[id] = new SOLNOTECAttribute<long>(id){Value=value, Changed = false};		
			return addConfigurationItem( id, title, description, string.Format("{0}",value), "ValueType.Number", "Optional", required, masked );
		}	
		public ConfigurationItemDefinition addNumber( String id, String title, String description, int value, String usage )
		{
			attributes[id] = new SOLNOTECAttribute<long>(id){Value=value, Changed = false};		
			return addConfigurationItem( id, title, description, string.Format("{0}",value), "ValueType.Number", usage, true, false );
		}	
		public ConfigurationItemDefinition addNumber( String id, String title, String description, int value )
		{
			attributes[id] = new SOLNOTECAttribute<long>(id){Value=value, Changed = false};		
			return addConfigurationItem( id, title, description, string.Format("{0}",value), "ValueType.Number", "Optional", true, false );
		}	
		/// <summary>
		/// The attribute keeps an empty string for null input, while the item's default and current
		/// value receive the value as given.
		/// </summary>
		public ConfigurationItemDefinition addString( String id, String title, String description, String value, String usage )
		{
			attributes[id] = new SOLNOTECAttribute<String>(id){Value=value ?? string.Empty, Changed = false};		
			return addConfigurationItem( id, title, description, value, "ValueType.String", usage, true, false );
		}
		/// <summary>
		/// `secret` sets `isMasked` on the attribute, and the item is created with `masked` set to
		/// false.
		/// </summary>
		public ConfigurationItemDefinition addString( String id, String title, String description, String value, bool required = true, bool secret = false )
		{
			attributes[id] = new SOLNOTECAttribute<String>(id){isMasked=secret, Value=value ?? string.Empty, Changed = false};		
			return addConfigurationItem( id, title, description, value, "ValueType.String", "Optional", required, false );
		}
		/// <summary>
		/// Builds the help text from the parameter names, so users know which position each
		/// pipe-separated value takes. `getParameters` splits the stored value back apart.
		/// </summary>
		public ConfigurationItemDefinition addParameters( String id, String title, String[] names, String example, String value = "", bool required = false )
		{
			if( onConsole != null )
				onConsole(string.Format("addParameters(\"{0}\",{1})",id,names?.Length));
			attributes[id] = new SOLNOTECAttribute<String>(id){Value=value ?? string.Empty, Changed = false};		
			return addConfigurationItem( id, title, describeParameters(names,example), value, "ValueType.String", "Optional", required, false );
		}
		/// <summary>
		/// The choices become the item's `AvailableValues`. The value is not checked against them.
		/// </summary>
		public ConfigurationItemDefinition addList( String id, String title, String description, String value, String[] choices, bool required = true )
		{
			if( onConsole != null )
				onConsole(string.Format("addList(\"{0}\",{1},{2})",id,value,choices?.Length));
			attributes[id] = new SOLNOTECAttribute<String>(id){Value=value, Changed = false};		
			var configItem = addConfigurationItem( id, title, description, value, "ValueType.String", "Optional", required, false );
			configItem.AvailableValues = choices;
			return configItem;
		}
		/// <summary>
		/// Numbers each name as RangeN and lists the names after an arrow. For example, names host
		/// and port with example "a|b" give "Range1, Range2 =&gt; host, port For example a|b.
		/// Separate the parameters with a pipe | character." Null names give empty lists on both
		/// sides.
		/// </summary>
		public static String describeParameters( String[] names, String example )
		{
			String cText = string.Join     (", ",Enumerable.Range(1,names?.Length??0).Select((i) => "Range"+i));
			String pText = string.Join     (", ",Enumerable.Range(1,names?.Length??0).Select((i) => names[i-1]));
			String aText = (String.IsNullOrEmpty(example)) ? string.Empty : (" For example "+example+".");
			return (cText + " => " + pText + aText + "  Separate the parameters with a pipe | character.");	
		}
		/// <summary>
		/// Splits the stored string into at most `count` pieces, trims each and pads missing
		/// positions with empty strings. For example, "a | b | c" with count 2 gives "a" and "b |
		/// c", because the final piece keeps any further pipes. A count of 0 or less returns an
		/// empty array.
		/// </summary>
		public String[] getParameters( String id, int count )
		{
			if( onConsole != null )
				onConsole(string.Format("getParameters({0},{1})",id,count));
			String[] values = getString(id)?.Split(new char[]{'|'},Math.Max(1,count)) ?? new String[0];
			String[] result = new String[Math.Max(0,count)];
			for( int i = 0; i < result.Length; i++ )
				result[i] = (i < values.Length)?values[i].Trim():string.Empty;
			return result;
		}
	    /// <summary>
	    /// Registers a hidden, non-required item whose value type follows T's runtime name: Int16,
	    /// Int32, Int64 and Double map to number, Boolean maps to "Boolean", and anything else to
	    /// string.
	    /// </summary>
	    public ConfigurationItemDefinition addData<T>( String id, T value )
		{
			attributes[id] = new SOLNOTECAttribute<T>(id);			
			string key = "ValueType.String";
			switch( typeof(T).Name )
			{
            case "Int16":
            case "Int32":           
            case "Int64":           key = "ValueType.Number"; break;
			case "Boolean":         key = "Boolean"; break;
            case "Double":          key = "ValueType.Number"; break;
			default:                key = "ValueType.String"; break;
			}
			return addConfigurationItem( id, value, key );
		}
		/// <summary>
		/// Creates an action-button item whose value is the link and whose button caption is
		/// `display`. It is never required.
		/// </summary>
		public ConfigurationItemDefinition addURL( String id, String title, String description, String value, String display )
		{
			if( onConsole != null )
				onConsole("addURL("+id+")");
			var definition = addConfigurationItem( id, title, description, value, "ValueType.String", "ActionButton", false, false );
			definition.CurrentValueDisplayOverride = display;
			return definition;
		}
		/// <summary>
		/// A live link stores the placeholder "${id-live}" as the item's value and keeps the real
		/// link in a hidden attribute under the live key. For example, id "status" uses
		/// "status-live". The id is queued in `pendingLive` so the live push sends both keys.
		/// </summary>
		public ConfigurationItemDefinition addURL( String id, String title, String description, String value, String display, bool live )
		{
			if( onConsole != null )
				onConsole(string.Format("addURL({0},{1})",id,live));
			if( !live )
				return addURL(id,title,description,value,display);
			var definition = addURL(id,title,description,"${"+liveKey(id)+"}",display);
			this.addSaved<String>(liveKey(id),value??string.Empty);
			pendingLive.Add(id);
			return definition;
		}		
		/// <summary>
		/// Same live pattern as the live `addURL`, but as an optional text display instead of a
		/// button.
		/// </summary>
		public ConfigurationItemDefinition addDisplay( String id, String title, String description, String value )
		{
			if( onConsole != null )
				onConsole("addDisplay("+id+")");
			var definition = addConfigurationItem( id, title, description, "${"+liveKey(id)+"}", "ValueType.String", "Optional", false, false );
			this.addSaved<String>(liveKey(id),value??string.Empty);
			pendingLive.Add(id);
			return definition;
		}
		public static String liveKey( string id ) { return id + "-live"; }
		/// <summary>
		/// Ids of every live item. Each live push resends all of them, not only those changed by
		/// `setLive`. The list also serves as the lock for `liveDone` and live attribute updates.
		/// </summary>
		private readonly List<String> pendingLive = new List<String>();
		/// <summary>
		/// Set when a push has been requested and cleared by the thread that builds the batch. This
		/// lets a request made during a running push trigger one more pass.
		/// </summary>
		private bool liveDone = false;
		/// <summary>
		/// Schedules `notifyLiveValues` through a fresh `SOLNOTECTimer`, disposing any earlier one
		/// first so repeated calls leave a single pending timer. It does nothing when no live items
		/// exist.
		/// </summary>
		public void resendLive()
		{
			if( onConsole != null )
				onConsole(string.Format("CPLLCIO.resendLive() queued {0}",pendingLive.Count));
			if( pendingLive.Count == 0 )
				return;
			lock(pendingLive)
			{
				if( liveTimer != null )
					liveTimer.Dispose();
				liveTimer = new SOLNOTECTimer( this.notifyLiveValues, 1, false, false );	
			}
		}
		private SOLNOTECTimer liveTimer = null;
		/// <summary>
		/// Pushes live values only when a controller is assigned and live items exist. Failures go
		/// to `onException` instead of propagating to the timer or the property setter.
		/// </summary>
		private void notifyLiveValues()
		{
			if( onConsole != null )
				onConsole(string.Format("CPLLCIO.notifyLive() queued {0}",pendingLive.Count));
			try
			{
				if( this.controller == null || pendingLive.Count == 0 )
					return;
					
				processLive();
			}
			catch( Exception ex )
			{
				if( onException != null )
					onException("CPLLCIO.notifyLive()",ex);
			}
		}
		private readonly Object pendingLock = new Object();
		/// <summary>
		/// Raises `liveDone`, then whichever thread wins `pendingLock` builds and sends batches
		/// until no request is left. A thread that fails `TryEnter` returns straight away, because
		/// the lock holder will see its flag. After releasing the lock, the flag is checked again,
		/// so a request raised just as the holder left is handled by another pass rather than lost.
		/// </summary>
		private void processLive()
		{
			lock(pendingLive)
				liveDone = true;

			while(Monitor.TryEnter(pendingLock))
			{
				try
				{
					while( true )
					{
						var values = new List<KeyValuePair<String, DriverEntityValue?>>();
						lock( pendingLive )
						{
							if( !liveDone )
								break;

							liveDone = false;							
							foreach (String id in pendingLive)
							{
								// The same value is sent under both the live key and the visible
								// id, so the hidden attribute and the displayed placeholder item
								// stay consistent.
								DriverEntityValue v = new DriverEntityValue(getValue<String>(liveKey(id),string.Empty)??string.Empty);
								values.Add(new KeyValuePair<String, DriverEntityValue?>(liveKey(id), v));
								values.Add(new KeyValuePair<String, DriverEntityValue?>(id, v));
							}
						}

						if( onConsole != null )
							onConsole(string.Format("CPLLCIO.processLive() values {0}",values.Count));
							
						// While holding, the whole batch goes into `saved` and this controller is
						// remembered, so `releaseSaved` delivers the live values after
						// reconnection.
						bool holding = false;
						lock(saved)
						{
							if (isHolding)
							{
								foreach (var value in values)
									saved[value.Key] = value.Value;
								if (onConsole != null)
									onConsole(string.Format("holding changes {0}",values.Count));
								holdController = controller;
								holding = true;
							}
						}
						if (!holding)
							controller?.NotifyValuesChanged(values);
					}
				}
				finally
				{
					Monitor.Exit( pendingLock );
				}
				lock(pendingLive)
					if( !liveDone )
						break;
			}
		}

		/// <summary>
		/// Updates the live attribute and pushes the batch. Ids without a registered live attribute
		/// are ignored. A repeated identical value is skipped only once the id is already in
		/// `pendingChange`, so the first call for an id always pushes, even with an unchanged
		/// value.
		/// </summary>
		public void setLive( string id, string value )
		{
			if( onConsole != null )
				onConsole("setLive("+id+","+value+")");				
			try
			{
				lock(pendingLive)
				{
					SOLNOTECAttribute<String> attrib = attributes.TryGetValue(liveKey(id), out var a) ? a as SOLNOTECAttribute<String> : null;
					if( attrib == null || (attrib.Value == (value??string.Empty) && pendingChange.Contains(id)) )
						return;
					attrib.Value = value ?? string.Empty;
					pendingChange.Add(id);
				}
				processLive();
			}
			catch (Exception ex)
			{
				if (onException != null)
					onException("setLive() failed for " + id, ex);
			}
		}
		/// <summary>
		/// Ids that have gone through `setLive` at least once. It only grows and is read solely for
		/// the duplicate check in `setLive`.
		/// </summary>
		private readonly HashSet<String> pendingChange = new HashSet<string>(StringComparer.Ordinal);

		public ConfigurationItemDefinition addMessageBox( String id, String title, String description )
		{
			var definition = new ConfigurationItemDefinition
			{
				Id = id, Title = title, Description = description, UsageContext = "Optional"
			};
			return addConfigurationItem( definition );
		}

		/// <summary>
		/// Every visible item built here is persistent and starts with the same default and current
		/// value.
		/// </summary>
		private ConfigurationItemDefinition addConfigurationItem(String id, String title, String description, String value, String valueType, String usage, bool required, bool masked )
		{
			var definition = new ConfigurationItemDefinition
			{
				Id = id, Title = title, Description = description, Persistent = true, Required = required, 
				DefaultValue = value, CurrentValue = value, UsageContext = usage, ValueType = valueType, Masked = masked
			};
			return addConfigurationItem( definition );
		}
		/// <summary>
		/// Replaces the attribute registered for the id and formats the value with the invariant
		/// culture, for example 1.5 as "1.5" and true as "True". The "Unsupported" usage keeps the
		/// item off the screen.
		/// </summary>
		private ConfigurationItemDefinition addConfigurationItem<T>( String id, T value, String valueType )
		{
			attributes[id] = new SOLNOTECAttribute<T>(id);
			String val = Convert.ToString(value,CultureInfo.InvariantCulture);
			var definition = new ConfigurationItemDefinition
			{
				Id = id, Title = string.Empty, Description = string.Empty, Persistent = true, Required = false, 
				DefaultValue = val, CurrentValue = val, UsageContext = "Unsupported", ValueType = valueType
			};
			return addConfigurationItem( definition );
		}
		/// <summary>
		/// Used by the serial step: the description repeats the title, and `Persistent` follows
		/// `required`, so optional read-only choices are not marked persistent.
		/// </summary>
		private ConfigurationItemDefinition addNumber( String id, String title, long value, String usage, bool required, bool readOnly, String[] parameters )
		{
			attributes[id] = new SOLNOTECAttribute<long>(id){Value=value, Changed = false};
			var definition = new ConfigurationItemDefinition
			{
				Id = id, Title = title, Description = title, Persistent = required, Required = required, 
				DefaultValue = string.Format("{0}",value), CurrentValue =  string.Format("{0}",value),
				ReadOnly = readOnly, UsageContext = usage, ValueType = "ValueType.Number", AvailableValues = parameters
			};
			return addConfigurationItem( definition );
		}
		private ConfigurationItemDefinition addString( String id, String title, String value, String usage, bool required, bool readOnly, String[] parameters )
		{
			attributes[id] = new SOLNOTECAttribute<String>(id){Value=value, Changed = false};
			var definition = new ConfigurationItemDefinition
			{
				Id = id, Title = title, Description = title, Persistent = required, Required = required, 
				DefaultValue = value, CurrentValue = value,
				ReadOnly = readOnly, UsageContext = usage, ValueType = "ValueType.String", AvailableValues = parameters
			};
			return addConfigurationItem( definition );
		}
        /// <summary>
        /// Adds the definition to the overall item list and its id to the last step. An empty step
        /// list makes the index negative and throws, which is why a step must exist first.
        /// </summary>
        private ConfigurationItemDefinition addConfigurationItem( ConfigurationItemDefinition definition )
        {
			steps.Items.Add(definition);
			steps.Steps[steps.Steps.Count-1].Items.Add(definition.Id);
			return definition;
        }
        /// <summary>
        /// Maps an error kind to the item ids that should display it, appending across calls
        /// without duplicates. A null options array only makes sure the kind exists with an empty
        /// list.
        /// </summary>
        public void errorsOn(string kind, params string[] options )
		{
			if (onConsole != null)
				onConsole("errorsOn(" + kind + " => " + string.Join(",",options??new string[0]));
			List<String> list;
			if (!errorOptions.TryGetValue(kind, out list))
				errorOptions[kind] = list = new List<string>();
			foreach( var option in options??new String[0])
				if( !list.Contains(option) )
					list.Add(option);
		}
		/// <summary>
		/// Each of these helpers records a fixed message path under every item mapped to its kind.
		/// The path text is passed through unchanged.
		/// </summary>
		public static void invalidIPAddress(  Dictionary<String,String> errors, CPLLCIO io = null )
		{
			add(errors,io,CPLLCIO.cErrAddress,"Matters/APP_ID/ErrorLogs/warning/log");
		}
		public static void invalidUsernamePassword(  Dictionary<String,String> errors, CPLLCIO io = null )
		{
			add(errors,io,CPLLCIO.cErrLogin,"Matters/APP_ID/ErrorLogs/error/log");
		}
		public static void invalidToken(  Dictionary<String,String> errors, CPLLCIO io = null )
		{
			add(errors,io,CPLLCIO.cErrToken,"Matters/APP_ID/ErrorLogs/exception-1-1/log");
		}		
        public static void invalidURL(  Dictionary<String,String> errors, CPLLCIO io = null )
		{
			add(errors,io,"url","Matters/APP_ID/ErrorLogs/exception-2-2/log");
		}
		/// <summary>
		/// Uses the kind itself as the item id when no `CPLLCIO` instance is given, or when it has
		/// no mapping or an empty one. An item that already has an error keeps its first message.
		/// For example, after the login variant of `establishIP`, `invalidUsernamePassword` fills
		/// both "username" and "password".
		/// </summary>
		private static void add(  Dictionary<String,String> output, CPLLCIO io, string kindDefault, string value )
		{
			List<String> options = null; 
			if( io == null || !io.errorOptions.TryGetValue(kindDefault,out options) || options.Count == 0 )
				options = new List<string>(){kindDefault};
			foreach( String kind in options )
				if( !output.ContainsKey(kind) )
					output.Add( kind, value );
		}
		private readonly Dictionary<String,List<String>> errorOptions = new Dictionary<String,List<String>>{};

		/// <summary>
		/// Splits on commas, semicolons and whitespace and drops empty pieces. Three addresses
		/// separated by ", " and ";" give three entries.
		/// </summary>
		public static List<String> addressList( String text )
		{
			return (text??string.Empty).Split(new char[]{',',';',' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => !String.IsNullOrEmpty(s)).ToList();
		}
		
		/// <summary>
		/// Accepts only dotted IPv4 text with exactly three dots, optionally followed by a colon
		/// and a port from 1 to 65535. Host names, IPv6 text and any colon when `allowPort` is
		/// false are rejected. `NumberStyles.None` rejects signs and spaces in the port, so ":0",
		/// ":65536" and ": 80" all fail. Empty input fails the dot count.
		/// </summary>
		public static bool isAddress( String address, bool allowPort = true )
		{
			string[] parts = (address??string.Empty).Trim().Split(':');
			if( parts.Length > ((allowPort)?2:1) )
				return false;
			IPAddress ip;
			if( parts[0].Count(c => c == '.') != 3 || !IPAddress.TryParse(parts[0],out ip) )
				return false;
			int p;
			return parts.Length == 1 || (int.TryParse(parts[1],NumberStyles.None,CultureInfo.InvariantCulture,out p) && p > 0 && p < 65536);
		}
		/// <summary>
		/// Returns true when every listed address is valid, including when the field is empty.
		/// Otherwise the warning path is added under the item id itself, not through the
		/// `errorOptions` mapping, unless that id already has an error.
		/// </summary>
		public bool checkAddresses( String id, Dictionary<String,String> errors, bool allowPort = true )
		{
			if( onConsole != null )
				onConsole(string.Format("checkAddresses(id={0},value={1},allowPort={2})",id,getString(id),allowPort));
			var bad = addressList(getString(id)).Where(a => !isAddress(a,allowPort)).ToList();
			if( bad.Count == 0 )
				return true;
			if( onConsole != null )
				onConsole("checkAddresses("+id+") bad: "+string.Join(", ",bad));
			if( errors != null && !errors.ContainsKey(id) )
				errors.Add(id,"Matters/APP_ID/ErrorLogs/warning/log");
			return false;
		}
		public List<String> getAddresses( String id )
		{
			if( onConsole != null )
				onConsole("getAddresses("+id+")");
			return addressList(getString(id));
		}
 
		/// <summary>
		/// Remembers the last list passed to `fillIn`. No other member reads it.
		/// </summary>
		private static List<ConfigurationItemDefinition> items = null;
		
		/// <summary>
		/// Looks up each item id in the assembly's fill-in parameters and, for non-empty results,
		/// overwrites both default and current value. Any failure is written to the error log, with
		/// the stack trace printed only in test mode.
		/// </summary>
		public static void fillIn( List<ConfigurationItemDefinition> items )
		{
			try
			{
				CPLLCIO.items = items;
				var fillins = new SOLNOTEC.Support.FillIns(Assembly.GetExecutingAssembly(), string.Empty);
				foreach(ConfigurationItemDefinition cid in items)
				{
					var q = fillins.getParameter(cid.Id,string.Empty);
					if( !string.IsNullOrEmpty(q) )
					{
						// Finds the first item with this id, which may be a different item than
						// `cid` when ids repeat.
						var found = items.Find(c => c.Id == cid.Id);
						found.DefaultValue = q;
						found.CurrentValue = q;
					}
				}
			}
			catch( Exception ex )
			{
				ErrorLog.Error("Problem reading fillins " + ex.Message);
				if( isTesting() )
					CrestronConsole.PrintLine("Problem reading fillins " + ex.StackTrace);
			}		
		}

		/// <summary>
		/// Overwrites both current and default value of the first item with this id. An unknown id
		/// is ignored.
		/// </summary>
		public static void ForceValue( List<ConfigurationItemDefinition> items, String key, String value )
		{
			var item = items.Find( i => i.Id == key );
			if( item == null )
				return;
			item.CurrentValue = value;
			item.DefaultValue = value;
		}

		/// <summary>
		/// Sends a single string value directly. A null controller or a failed send is caught and
		/// only printed to the console.
		/// </summary>
		public static void SaveValue( DataDrivenConfigurationController controller, String key, String value = "" )
		{
			try
			{
				var values = new List<KeyValuePair<String, DriverEntityValue?>>{
				                      new KeyValuePair<String, DriverEntityValue?>(key, new DriverEntityValue(value))
				                              };
				controller.NotifyValuesChanged(values);
			}
			catch( Exception ex )
			{
				CrestronConsole.PrintLine("SaveValue("+key+" => "+ex.Message);
			}
		}

		public static DriverEntityAvailableValue CreateAvailableValue( String key, String value )
		{
			var display = new DriverEntityLocalizedString( value, value  );
			return new DriverEntityAvailableValue( key, display, false );
		}	
		
		// Simplification to help testing
		public static bool isTesting()
		{
			try
			{
				string[] parts = Assembly.GetExecutingAssembly().FullName.Split(new char[]{','});
				return new FileInfo("MattersIO-"+parts[0]+".test").Exists;
			}
			catch( Exception ex )
			{
				CrestronConsole.PrintLine("Failed to check for test "+ex.Message);
				CrestronConsole.PrintLine("Failed to check for test "+ex.StackTrace);
			}
			return false;
		}
		/// <summary>
		/// Returns the attribute value for a present key and the default otherwise, both passed
		/// through `Convert.ChangeType`. An attribute registered with a different T throws
		/// `InvalidCastException`.
		/// </summary>
		public T getValue<T>(String key, T defaultTo )
		{
			if( attributes.ContainsKey(key) )			
				return (T)Convert.ChangeType(((SOLNOTECAttribute<T>)attributes[key]).Value,typeof(T));
			return (T)Convert.ChangeType(defaultTo,typeof(T));
		}
		/// <summary>
		/// These typed getters return empty, 0 or false for a missing key and throw on an attribute
		/// registered with another type. Numbers added through `addNumber` are stored as long, so
		/// they must be read with `getLong`.
		/// </summary>
		public String getString(String key)
		{
			return attributes.ContainsKey(key)?((SOLNOTECAttribute<String>)attributes[key]).Value:String.Empty;
		}
		public long getLong(String key)
		{
			return attributes.ContainsKey(key)?((SOLNOTECAttribute<long>)attributes[key]).Value:0;
		}
		public bool getBool(String key)
		{
			return attributes.ContainsKey(key)?((SOLNOTECAttribute<bool>)attributes[key]).Value:false;
		}
		public double getDouble(String key)
		{
			return attributes.ContainsKey(key)?((SOLNOTECAttribute<double>)attributes[key]).Value:0;
		}

		/// <summary>
		/// Starts with an empty step chain and marks values as restored, so stores notify the
		/// controller without waiting for `Update`. Any exception during construction is swallowed,
		/// which would leave `steps` or `defaultArgs` unset.
		/// </summary>
		public CPLLCIO(Dictionary<String,ICPLLCAttribute> attributes, String model, String id, IComponentLogger logger)
        {
        	try
        	{	
				this.args = null;
        		this.attributes = attributes;
				this.restored = true;
				
				steps = new ConfigurationStepsDefinition
				{
					Items = new List<ConfigurationItemDefinition>(), 
					Steps = new List<ConfigurationStepDefinition>(), 
					FirstStep = null
				};
				defaultArgs = new DataDrivenConfigurationControllerArgs(
					model,
					id,
					steps,
					null,
					null,
					null,
					logger
				);
        	}
        	catch( Exception ) { }
        }
		/// <summary>
		/// Builds `defaultArgs` from the given arguments' model, controller id, transport items,
		/// lookups and logger around a new step chain. `restored` stays false until the first
		/// `Update` call, so earlier stores change only the local attributes.
		/// </summary>
		public CPLLCIO(Dictionary<String,ICPLLCAttribute> attributes, DataDrivenConfigurationControllerArgs cfg)
		{
			this.args = cfg;
			this.attributes = attributes;
			steps = new ConfigurationStepsDefinition
			{
				Items = new List<ConfigurationItemDefinition>(), 
				Steps = new List<ConfigurationStepDefinition>(), 
				FirstStep = null
			};
			defaultArgs = new DataDrivenConfigurationControllerArgs(
				args.DeviceModel,
				args.ControllerId,
				steps,
				args.TransportConfigurationItems,
				args.ConditionLookup,
				args.TransformationLookup,
				args.Logger
			);
		}
	}
}
