/*
 * Connects to an Enphase gateway on the local network, reads its power, energy and battery figures
 * on a timer, and publishes them as sensors through the callbacks of SOLNOTECBaseActions. Link
 * resets state and runs one immediate poll. It then starts a SOLNOTECPolling timer whose ticks
 * call pollingUpdate, which calls poll. Each poll identifies the gateway if needed, gets an
 * installer token when the firmware requires one, and reads the production, meter and battery
 * documents into sensors. A generation counter, bumped by Link and Dispose, lets any poll still
 * running notice it is stale and stop. The syncCall lock keeps polls one at a time, and
 * syncPolling guards the timer and the shared HTTP session.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Devices {
    #region Enphase Gateway Controller

    /// <summary>
    /// Gateway controller. Holds one gateway session and its sensors. Everything from Link onward
    /// is tied to the generation current when the poll started.
    /// </summary>
    public class SOLNOTECEnphase : SOLNOTECBaseActions {

        #region Manufacturer Information

        public const string cManufacturer = "Enphase";
        public const string cLogin = "https://enlighten.enphaseenergy.com/login/login.json?";
        public const string cTokens = "https://entrez.enphaseenergy.com/tokens";

        /// <summary>
        /// Days before the token's exp claim at which getToken starts trying to mint a new one.
        /// </summary>
        public const int cRenewDays = 30;
        /// <summary>
        /// Default port. baseUrl leaves it out of the URL, so a port of 443 gives a URL with no
        /// port.
        /// </summary>
        public const int cPort = 443;

        #endregion

        #region Configuration

        /// <summary>
        /// Address of the login service. It can be replaced before Link.
        /// </summary>
        private string fLoginUrl = cLogin;
        private string fTokenUrl = cTokens;
        /// <summary>
        /// Timeout used by polls and token renewal. checkSeconds is used instead by the one-off
        /// checkAddress, checkLogin and checkToken probes.
        /// </summary>
        private int fTimeoutSeconds = 30;
        private int fCheckSeconds = 6;

        public string LoginUrl {
            get { return fLoginUrl; }
            set { fLoginUrl = value; }
        } //  LoginUrl

        public string TokenUrl {
            get { return fTokenUrl; }
            set { fTokenUrl = value; }
        } // TokenUrl

        public int timeoutSeconds {
            get { return fTimeoutSeconds; }
            set { fTimeoutSeconds = value; }
        } // timeoutSeconds

        public int checkSeconds {
            get { return fCheckSeconds; }
            set { fCheckSeconds = value; }
        } // checkSeconds

        #endregion

        #region Profile Information

        /// <summary>
        /// Current installer token, either pinned, saved or minted. setToken is the only place it
        /// is written after construction.
        /// </summary>
        private string fToken = string.Empty;
        /// <summary>
        /// Expiry decoded from the token's exp claim. null when the token has no readable exp, and
        /// getToken then treats the token as never due for renewal.
        /// </summary>
        private DateTime? fTokenExpires = null;
        /// <summary>
        /// Set by poll from the firmware major version (7 and up) and cleared by goOffline. It
        /// chooses https and bearer authentication in http().
        /// </summary>
        private bool fNeedsToken = false;
        private string fName = string.Empty;
        private int fPort = cPort;

        public string Token {
            get { return fToken; }
            private set { fToken = value; }
        } // Token

        public DateTime? TokenExpires {
            get { return fTokenExpires; }
            private set { fTokenExpires = value; }
        } // TokenExpires

        public bool needsToken {
            get { return fNeedsToken; }
            private set { fNeedsToken = value; }
        } // needsToken

        public string Name {
            get { return fName; }
            private set { fName = value; }
        } // Name

        public int Port {
            get { return fPort; }
            private set { fPort = value; }
        } // Port

        #endregion

        #region Sensors

        private EnphaseSensor fProduction;
        private EnphaseSensor fGridImport;
        private EnphaseSensor fGridExport;
        private EnphaseSensor fHouseUse;

        /// <summary>
        /// One sensor per battery unit, matched across polls by ID. Entries are added but never
        /// removed.
        /// </summary>
        private List<EnphaseSensor> fBatteries = new List<EnphaseSensor>();
        private EnphaseSensor fBatteryTotal;

        public EnphaseSensor Production {
            get { return fProduction; }
            private set { fProduction = value; }
        } // Production

        public EnphaseSensor GridImport {
            get { return fGridImport; }
            private set { fGridImport = value; }
        } // GridImport

        public EnphaseSensor GridExport {
            get { return fGridExport; }
            private set { fGridExport = value; }
        } // GridExport

        public EnphaseSensor HouseUse {
            get { return fHouseUse; }
            private set { fHouseUse = value; }
        } // HouseUse

        public List<EnphaseSensor> Batteries {
            get { return fBatteries; }
            private set { fBatteries = value; }
        } // Batteries

        public EnphaseSensor BatteryTotal {
            get { return fBatteryTotal; }
            private set { fBatteryTotal = value; }
        } // BatteryTotal

        // tag name and value of each element in the gateway's info document
        static readonly Regex XmlTag = new Regex("<(\\w+)>([^<]*)</\\1>", RegexOptions.IgnoreCase);

        #endregion

        #region Connection

        /// <summary>
        /// Credentials for minting tokens. If either one is empty, getToken can only use a token
        /// already held.
        /// </summary>
        private string userEmail = string.Empty;
        private string userPassword = string.Empty;
        /// <summary>
        /// A token passed directly to Link. It is never renewed, and a 401 on it marks it invalid
        /// instead of triggering a login.
        /// </summary>
        private string pinnedToken = string.Empty;

        /// <summary>
        /// Consecutive failed timed polls. At exactly 3, pollingUpdate takes the sensors and
        /// session offline, which happens once per run of failures.
        /// </summary>
        private int failures;
        /// <summary>
        /// Latches once credentials or a token are known to be refused, so no further logins are
        /// attempted. Only Link clears it.
        /// </summary>
        private bool authFailed;
        /// <summary>
        /// Latched by parseBatteries when the site shows no batteries, so later polls skip the
        /// battery reads. Only Link clears it.
        /// </summary>
        private bool batteriesAbsent;
        /// <summary>
        /// Reset at the start of every poll, so relogin runs at most once per poll.
        /// </summary>
        private bool reloginTried;
        /// <summary>
        /// HTTP status of the last get, or 0 when nothing answered. poll checks it for the 404
        /// fallback and parseBatteries for the no-batteries case.
        /// </summary>
        private int lastHttpStatus;
        /// <summary>
        /// Time of the last renewal started while a token was still held. getToken uses it to allow
        /// one such attempt per hour.
        /// </summary>
        private DateTime lastRelogin = DateTime.MinValue;

        // IDs already announced through onAdd
        private readonly HashSet<string> knownIds = new HashSet<string>();

        // sensors refreshed by the current poll
        private readonly HashSet<EnphaseSensor> fAllSensors = new HashSet<EnphaseSensor>();

        /// <summary>
        /// Receives each token minted by relogin, so the caller can save it and pass it back to
        /// Link as the saved token later.
        /// </summary>
        public System.Action<string> onToken;
        /// <summary>
        /// Raised at the end of each successful poll, after all adds and updates have been
        /// published.
        /// </summary>
        public System.Action<SOLNOTECEnphase> onStatus;

        #region IP, Serial, App

        /// <summary>
        /// Before the first successful identify, or after goOffline clears Name, the controller is
        /// named by its address.
        /// </summary>
        public override string ToString() {
            if (!string.IsNullOrEmpty(Name)) return Name;
            return "Enphase Gateway @ " + Address;
        } // ToString

        /// <summary>
        /// Passes the console callback on to the polling timer, the shared session and every
        /// existing sensor. Objects created later pick it up when they are made.
        /// </summary>
        public void setConsole(System.Action<string> console) {
            onConsole = console;
            onConsole?.Invoke("setConsole");
            lock (syncPolling) {
                if (fPolling != null) fPolling.onConsole = console;
                if (fHttp != null) fHttp.onConsole = console;
            }
            foreach (EnphaseSensor sensor in fSensors()) sensor.onConsole = console;
        } // setConsole

        #endregion

        #region Link , SOLNOTECBaseActions

        /// <summary>
        /// Starts a fresh connection: tears down the old one, resets state, tries one poll right
        /// away and starts the timer. Returns the outcome of that first poll. A pinned token takes
        /// priority over a saved one, and only a minted token is reported through onToken. Returns
        /// false without polling when the host cleans to empty.
        /// </summary>
        public bool Link(string host, int port, string email, string password,
                string token = "", string saved = "") {
            onConsole?.Invoke("Link : " + host + ":" + port + ", email " + email
                + ", " + (token ?? string.Empty).Length +
                " character token, " + (saved ?? string.Empty).Length +
                " character saved token");

            try {
                // Dispose bumps the generation and stops the old timer and session, so a poll
                // still running from the previous link gives up.
                Dispose();

                // clean strips any scheme and path, so an address pasted as a URL still works.
                Address = clean(host);
                Port = port > 0 ? port : cPort;
                userEmail = (email ?? string.Empty).Trim();
                userPassword = password ?? string.Empty;
                pinnedToken = (token ?? string.Empty).Trim();
                failures = 0;
                authFailed = false;

                // Taken under syncCall so a timed poll cannot run in the middle of the reset.
                // goOffline clears the serial, so the next poll identifies the gateway again.
                lock (syncCall) {
                    batteriesAbsent = false;
                    lastRelogin = DateTime.MinValue;
                    goOffline();
                    knownIds.Clear();
                    // The saved token is decoded with publish false, so onToken is not raised for
                    // a token the caller already holds.
                    setToken(pinnedToken.Length > 0
                        ? pinnedToken : (saved ?? string.Empty).Trim(), false);
                } // lock syncCall

                // The generation captured here ties the first poll and the timer to this Link. A
                // Link or Dispose that runs concurrently makes both stand down.
                int generation;
                lock (syncPolling) {
                    fGeneration++;
                    generation = fGeneration;
                } // lock syncPolling

                if (Address == string.Empty) {
                    onInvalidIP?.Invoke();
                    return false;
                } // if/else

                bool linked = false;

                onBegin?.Invoke();
                try {
                    lock (syncCall) {
                        // Runs under syncCall like every timed poll, so the first reading never
                        // overlaps one from the timer.
                        linked = poll(generation); // INSTANT ANSWER
                    } // lock syncCall
                } finally {
                    onEnd?.Invoke();
                } // try/finally

                lock (syncPolling) {
                    // Another Link or a Dispose happened during the first poll, so no timer is
                    // started for this one.
                    if (generation != fGeneration) return linked;

                    fPolling = new SOLNOTECPolling {
                        onConsole = onConsole,
                        onException = onException,
                        onTimedout = pollingUpdate,
                        backoffMaximum = 300
                    };
                    fPolling.Start(pollingSeconds);
                    // A failed first poll is reported to the timer at once, so retries begin on
                    // its backoff schedule instead of the normal interval.
                    if (!linked) fPolling.Failed();
                } // lock syncPolling

                return linked;

            } catch (Exception ex) {
                onException?.Invoke("Link", ex);
            } // try/catch

            return false;
        } // Link

        /// <summary>
        /// Resolves a host to its gateway serial, model and firmware
        /// version without sending a login.
        /// </summary>
        public bool? checkAddress(string host, int port = 0) {
            onConsole?.Invoke("checkAddress : " + host + ":" + port);
            try {
                // An empty host gives null, the same answer as a gateway that never responded.
                string target = clean(host);
                if (target.Length == 0) return null;

                string serial = string.Empty;
                string model = string.Empty;
                string firmware = string.Empty;

                // Runs identify only and sends no credentials. identify tries https first and then
                // http.
                bool? answered = identify(target, port, checkSeconds,
                    out serial, out model, out firmware);
                if (answered == null) return null;
                // true when a serial was found, false when something answered without identifying
                // itself.
                return serial.Length > 0;
            } catch (Exception ex) {
                onException?.Invoke("checkAddress", ex);
            } // try/catch

            return null;
        } // checkAddress

        /// <summary>
        /// Confirms email and password against the Enphase login service without
        /// touching a gateway. true for good credentials, false for bad ones,
        /// null when the service could not be reached.
        /// </summary>
        public bool? checkLogin(string email, string password) {
            onConsole?.Invoke("checkLogin : " + email);
            try {
                // Missing credentials give false straight away, without contacting the service.
                if (string.IsNullOrEmpty(email?.Trim()) ||
                    string.IsNullOrEmpty(password)) return false;

                bool? auth = null;
                string outcome = enlighten(email.Trim(), password,
                    checkSeconds, out auth);

                // A session id means the credentials were accepted. A miss with a known auth is a
                // refusal, and a null auth means the service was silent, so the answer is unknown.
                if (outcome != null) return true;
                return auth.HasValue ? false : (bool?)null;

            } catch (Exception ex) {
                onException?.Invoke("checkLogin", ex);
            } // try/catch

            return null;
        } // checkLogin

        /// <summary>
        /// Confirms a saved installer token still gets reads. A refused one
        /// answers false rather than null.
        /// </summary>
        public bool? checkToken(string host, int port, string token) {
            onConsole?.Invoke("checkToken : " + host + ":" + port);
            try {
                string target = clean(host);
                // A host that cleans to empty or a blank token gives null, meaning nothing was
                // tested.
                if (target.Length == 0 || string.IsNullOrEmpty(token?.Trim())) return null;

                // A throwaway session that is always https and leaves the shared one alone. A 401
                // here does not start a renewal the way get does.
                using (SOLNOTECHttp tester = new SOLNOTECHttp(secure: true, ignoreCertificates: true)) {

                    tester.onConsole = onConsole;
                    tester.onException = null;

                    // Link failing means the client could not be set up, so the answer is unknown
                    // rather than false.
                    if (!tester.Link(baseUrl("https", target, port), checkSeconds, "application/json")) return null;

                    tester.TimeOut = checkSeconds;
                    tester.AddBearerAuthentication(token.Trim());
                    // production.json is the same document poll reads, so success here means the
                    // token works for normal polling.
                    tester.getString("/production.json", 1);

                    // A refused read gives false. No answer at all gives null.
                    return tester.Answered ? tester.Succeeded : (bool?)null;
                } // using Http

            } catch (Exception ex) {
                onException?.Invoke("checkToken", ex);
            } // try/catch

            return null;
        } // checkToken

        /// <summary>
        /// Timer callback. Runs one poll and reports success or failure to the timer, which sets
        /// the backoff.
        /// </summary>
        public void pollingUpdate() {
            onConsole?.Invoke("pollingUpdate");

            // Captured before the poll. A Link or Dispose that runs concurrently raises
            // fGeneration, and the check after the poll then drops this result without touching
            // the counters.
            int generation = fGeneration;
            SOLNOTECPolling polling;
            lock (syncPolling) {
                polling = fPolling;
            } // lock syncPolling

            bool linked;
            lock (syncCall) {
                linked = poll(generation);
            } // lock syncCall

            if (generation != fGeneration) return; // a fresh Link or tear-down has taken over
            if (linked) {
                failures = 0;
                polling?.Succeeded();
            } else {
                failures++;
                polling?.Failed();

                // After the third failure in a row, sensors are marked unavailable and published
                // once. Then identity and session are cleared, so the next poll re-identifies the
                // gateway, which may now be at new firmware or need a new token.
                if (failures == 3) {
                    goOnline(false);
                    lock (syncCall) { goOffline(); }
                } // if
            } // if/else
        } // pollingUpdate

        /// <summary>
        /// Forgets the gateway's identity and drops the shared session. The next poll then runs
        /// identify and http() again.
        /// </summary>
        private void goOffline() {
            onConsole?.Invoke("goOffline");
            SerialNumber = string.Empty;
            Model = string.Empty;
            FirmwareVersion = string.Empty;
            Name = string.Empty;
            needsToken = false;
            // onException is detached before Dispose, so tearing down the session cannot report
            // errors.
            lock (syncPolling) {
                if (fHttp != null) {
                    fHttp.onException = null;
                    fHttp.Dispose();
                    fHttp = null;
                } // if
            } // lock syncPolling
        } // goOffline

        /// <summary>
        /// Asks the timer for an early poll. It does nothing before Link or after Dispose, when
        /// there is no timer.
        /// </summary>
        public void Refresh() {
            onConsole?.Invoke("Refresh");
            SOLNOTECPolling polling;
            lock (syncPolling) polling = fPolling;
            polling?.PollNow();
        } // Refresh

        /// <summary>
        /// Stops everything. Raising the generation makes any poll still running fail its next
        /// generation check instead of publishing.
        /// </summary>
        public override void Dispose() {
            onConsole?.Invoke("Dispose");
            try {
                lock (syncPolling) {
                    fGeneration++;
                    fPolling?.Dispose();
                    fPolling = null;
                    if (fHttp != null) {
                        fHttp.onException = null;
                        fHttp.Dispose();
                        fHttp = null;
                    } // if
                } // lock syncPolling

                // Sensors are marked unavailable only if they were ever announced, so a controller
                // that never linked stays silent.
                if (isLinked) goOnline(false);
                isLinked = false;
            } catch (Exception ex) {
                onException?.Invoke("Dispose", ex);
            } // try/catch
        } // Dispose

        #endregion

        #endregion

        #region Discovery

        /// <summary>
        /// Turns a pasted gateway address into a bare host. Tolerates a scheme and a
        /// path or trailing slash, but keeps the port.
        /// </summary>
        public static string clean(string host) {
            string value = (host ?? string.Empty).Trim();

            // Only the schemes are checked, ignoring case. Any other prefix is kept as part of the
            // host.
            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) value = value.Substring(8);
            else if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) value = value.Substring(7);

            // Everything from the first slash on is dropped, which removes a path or a trailing
            // slash.
            int slash = value.IndexOf('/');
            return slash < 0 ? value : value.Substring(0, slash);
        } // clean

        #endregion

        #region Authentication

        /// <summary>
        /// Decides whether the gateway can be read with the current token, minting a new one only
        /// when renewal is due and allowed. It returns true whenever any token is held that might
        /// still work, even if renewal failed, because an expired token is left for the gateway to
        /// refuse with a 401.
        /// </summary>
        private bool getToken() {
            onConsole?.Invoke("getToken : " + TokenExpires);
            // A pinned token is never checked or renewed here. A 401 in get is what marks it
            // invalid.
            if (pinnedToken.Length > 0) return true; // a pinned token is used as given
            // Fresh means no known expiry or more than cRenewDays left. For example, a token with
            // 40 days left returns here, and one with 10 days left goes on toward renewal.
            if (Token.Length > 0 && (!TokenExpires.HasValue ||
                    TokenExpires.Value > DateTime.UtcNow.AddDays(cRenewDays))) return true;

            // After a refusal no login is tried again until Link. Any token still held is offered
            // on the chance it still reads.
            if (authFailed) return Token.Length > 0; // credentials already known bad

            if (Token.Length > 0) {
                // Renewal while holding a token is tried at most once an hour. With 10 days left
                // and a renewal 20 minutes ago, this returns true without a login.
                if (lastRelogin > DateTime.UtcNow.AddHours(-1)) return true;
            } // if

            // Without a token and without credentials there is nothing to authenticate with, and
            // the error is raised once because authFailed stops later attempts.
            bool missing = userEmail.Length == 0 || userPassword.Length == 0; // nothing to sign in with
            if (missing) {
                if (Token.Length > 0) return true; // within the renew window - still usable
                onError?.Invoke("Enphase " + Address +
                    " needs an email address and password for Enlighten login, without " +
                    "either one it has no installer token to authenticate the " +
                    FirmwareVersion + " firmware, which blocks every installer API read.");
                authFailed = true; // stop retrying without credentials
                return false;
            } // if

            // The throttle time is stamped only while a token is held. With no token, every poll
            // tries to log in until authFailed is set.
            if (Token.Length > 0) {
                lastRelogin = DateTime.UtcNow; // throttle a stalled renewal to once an hour
            } // if

            // relogin's own once-per-poll guard applies here too, so getToken and a 401 in get
            // cannot both log in during the same poll.
            return relogin() || Token.Length > 0; // a token near expiry still reads
        } // getToken

        /// <summary>
        /// Signs in through Enlighten and mints a fresh token, at most once per poll.
        /// Returns false when credentials or the token service fail.
        /// </summary>
        private bool relogin() {
            onConsole?.Invoke("relogin : " + SerialNumber + ", tried = " + reloginTried);

            // The flag is set before any network traffic, so a login that fails still counts as
            // this poll's only attempt.
            if (reloginTried) return false;
            reloginTried = true;

            bool? auth;
            string outcome = enlighten(userEmail, userPassword, timeoutSeconds, out auth);
            // A definite rejection (auth true) and a refusal without a reason (auth false) both
            // latch authFailed. Silence (auth null) latches nothing, so the next poll may try
            // again.
            if (outcome == null) {
                if (auth == true) {
                    authFailed = true;
                    onInvalidLogin?.Invoke();
                    onError?.Invoke("Enphase Enlighten rejected the email address and password for " +
                        userEmail);
                } else if (auth == false) {
                    authFailed = true;
                    onError?.Invoke("Enphase " + userEmail
                        + " could not sign in to the Enlighten web service, verify "
                        + "the account works at enlighten.enphaseenergy.com.");
                } // if/else

                return false;
            } // if

            // The token service is a public site, so certificates are checked here. The gateway
            // sessions skip that check.
            using (SOLNOTECHttp tokenSite = new SOLNOTECHttp(ignoreCertificates: false) {
                onConsole = onConsole,
                onException = onException
            }) {
                if (!tokenSite.Link(TokenUrl, timeoutSeconds, "application/json")) return false;
                tokenSite.TimeOut = timeoutSeconds;

                // The request ties the session id from the login to this gateway's serial, which
                // identify must have filled in first.
                JObject request = new JObject {
                    ["session_id"] = outcome,
                    ["serial_num"] = SerialNumber,
                    ["username"] = userEmail
                };
                string answer = tokenSite.postString(string.Empty, request.ToString(Formatting.None),
                    null, "application/json");

                // The token comes back as the raw body, possibly quoted, so whitespace and
                // surrounding quotes are stripped.
                string minted = (answer ?? string.Empty).Trim().Trim('"');
                // A token must have exactly three dot-separated parts, as a JWT does. Any other
                // body counts as a failure even with a success status.
                if (!tokenSite.Succeeded || minted.Split('.').Length != 3) {
                    string wire = tokenSite.Answered
                        ? "token service answered " + tokenSite.Status + ": " + minted
                        : tokenSite.NoAnswerReason;

                    onError?.Invoke("Enphase installer token not issued for " + SerialNumber +
                        " : " + wire);
                    return false;
                } // if

                // Publishing raises onToken so the caller can save the token. setToken also
                // switches the shared session over to it.
                setToken(minted, true);
                return true;
            } // using tokenSite
        } // relogin

        /// <summary>
        /// Signs into Enlighten and returns the session_id. Returns null on a miss,
        /// with auth telling why: null for transport silence, false for a refusal
        /// without a reason, true for a definite rejection.
        /// </summary>
        private string enlighten(string email, string password, int answerSeconds, out bool? auth) {
            onConsole?.Invoke("enlighten : " + email);
            // auth starts as null, so every early return before an answer means transport silence.
            auth = null;

            using (SOLNOTECHttp site = new SOLNOTECHttp(ignoreCertificates: false) {
                onConsole = onConsole,
                onException = null
            }) {
                // Link failing counts as silence, and auth stays null.
                if (!site.Link(LoginUrl, answerSeconds, "application/json")) return null;

                site.TimeOut = answerSeconds;

                string answer = site.postString(string.Empty,
                    SOLNOTECHttp.form("user[email]", email, "user[password]", password),
                    null, "application/x-www-form-urlencoded");

                // No HTTP answer at all, for example a timeout or DNS failure, gives silence.
                if (!site.Answered) {
                    onConsole?.Invoke("enlighten silence : " + site.NoAnswerReason);
                    return null;
                } // if

                JObject session = null;
                // A body that is not JSON leaves session null. The checks below then read nothing
                // from it and rely on the status alone.
                try { session = JObject.Parse(answer ?? string.Empty); } catch { }

                string minted = SOLNOTECJson.text(session?["session_id"], null);
                // Success needs both a success status and a session_id. A success status without
                // one falls through.
                if (site.Succeeded && minted != null) return minted;

                string reason = SOLNOTECJson.text(session?["message"]) ?? string.Empty;
                // The refusal without a reason is recognised by a success status, a "success" key
                // and an empty message.
                if (site.Succeeded && session?["success"] != null &&
                        reason.Length == 0) {
                    // answered 200 yet refused without a reason
                    onConsole?.Invoke("login refused, but with no reason given");
                    auth = false;
                    return null;
                } // if

                onConsole?.Invoke("login not accepted, status " + site.Status
                    + ": " + reason);
                // A refused status, or a success status with a message, counts as a definite
                // rejection. Any other failure, such as a server error without a message, leaves
                // auth null and so looks like silence to callers.
                if (site.Outcome == HttpOutcome.Refused || (site.Succeeded && reason.Length > 0))
                    auth = true;
                return null;
            } // using site
        } // enlighten

        /// <summary>
        /// Stores a token and derives its expiry. If the shared session exists it gets the new
        /// bearer header. publish controls whether onToken is raised.
        /// </summary>
        private void setToken(string minted, bool publish) {
            onConsole?.Invoke("setToken : " + (publish ? "announce" : "reuse"));

            // A null token becomes empty, and the decode and the bearer header below are then
            // skipped.
            Token = minted ?? string.Empty;

            // exp decides renewal
            long expiresOn = 0;
            // The exp claim is seconds since the Unix epoch. A missing or malformed claim leaves
            // expiresOn at 0.
            if (Token.Length > 0) {
                JObject claims = SOLNOTECAzureB2C.claims(Token);
                try { expiresOn = claims["exp"].Value<long>(); }
                catch { } // malformed token, the live API still answers
            } // if

            // A value of 0 or less gives a null expiry, which getToken treats as never due.
            TokenExpires = expiresOn <= 0
                ? (DateTime?) null
                : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(expiresOn);

            // Cookies are cleared so nothing from the old token's session carries over to the new
            // one. An empty token removes bearer use until a new one is set.
            lock (syncPolling) {
                if (fHttp != null) {
                    fHttp.ClearCookies();
                    if (Token.Length > 0) fHttp.AddBearerAuthentication(Token);
                } // if
            } // lock syncPolling

            if (publish) onToken?.Invoke(Token);
        } // setToken

        /// <summary>
        /// Resolves the gateway serial with an unauthenticated read. Both schemes
        /// are tried, https first. null when nothing answered, false when the
        /// host answered without identifying itself.
        /// </summary>
        private bool? identify(string target, int port, int answerSeconds,
                out string serial, out string model, out string firmware) {
            onConsole?.Invoke("identify : " + target);
            // Every output starts empty, so any return leaves all three defined.
            serial = model = firmware = string.Empty;
            bool? answered = null;

            // https is tried first. If https answers without a serial, http is still tried before
            // giving up.
            foreach (string scheme in new[] { "https", "http" }) {
                using (SOLNOTECHttp site = new SOLNOTECHttp(ignoreCertificates: true) {
                    onConsole = onConsole,
                    onException = null
                }) {
                    if (!site.Link(baseUrl(scheme, target, port), answerSeconds, "application/json")) continue;
                    site.TimeOut = answerSeconds;

                    string answer = site.getString("/info.xml", 1);
                    if (!site.Answered) continue;

                    // Any answer, even an error status, moves the result from null (silence) to
                    // false (answered but not identified).
                    answered = false;
                    if (!site.Succeeded) continue;

                    // Only flat elements such as "<serial>123</serial>" match. For each tag the
                    // first one found is kept, so later elements with the same name are ignored.
                    foreach (Match tag in XmlTag.Matches(answer ?? string.Empty)) {
                        string value = tag.Groups[2].Value;
                        switch (tag.Groups[1].Value.ToLowerInvariant()) {
                            case "serial":
                                if (serial.Length == 0) serial = value;
                                break;
                            case "model":
                                if (model.Length == 0) model = value;
                                break;
                            case "software":
                                if (firmware.Length == 0) firmware = value;
                                break;
                        } // switch
                    }

                    // Returns on the first scheme that yields a serial. The model and firmware may
                    // still be empty.
                    if (serial.Length > 0) return true;
                } // using site
            }

            // Reached when no scheme yielded a serial: null if nothing answered, false if
            // something did.
            return answered;
        } // identify

        #endregion

        #region Url Helpers

        public static string baseUrl(string scheme, string host, int port) {
            string fromPort = port <= 0 || port == cPort || port == 80 ? string.Empty : ":" + port;
            return scheme + "://" + host + fromPort + "/";
        } // baseUrl

        /// <summary>
        /// Takes the first run of digits anywhere in the string. "D7.6.175" gives 7, and null or a
        /// string with no digits gives 0, which poll treats as not needing a token.
        /// </summary>
        public static int firmwareMajor(string firmware) {
            Match match = Regex.Match(firmware ?? string.Empty, @"(\d+)");
            int value;
            return match.Success && int.TryParse(match.Groups[1].Value, out value) ? value : 0;
        } // firmwareMajor

        #endregion

        #region Polling

        /// <summary>
        /// The one gateway session shared by the get calls of a poll. It is created lazily by
        /// http() and dropped by goOffline, Dispose, or a token change through setToken's header
        /// update.
        /// </summary>
        private SOLNOTECHttp fHttp;
        /// <summary>
        /// Generation of the poll that last ran. http() refuses to make or hand out a session for a
        /// poll from an older generation.
        /// </summary>
        private int connectionAt;
        /// <summary>
        /// Volatile because pollingUpdate reads it outside any lock to tell whether a Link or
        /// Dispose took over during its poll.
        /// </summary>
        private volatile int fGeneration;
        private SOLNOTECPolling fPolling = null;

        /// <summary>
        /// Guards fPolling, fHttp and isLinked. It is always taken inside syncCall, never the other
        /// way round.
        /// </summary>
        private readonly object syncPolling = new object();
        /// <summary>
        /// Serialises polls and the state they write, such as the sensors, token and flags.
        /// </summary>
        private readonly object syncCall = new object();

        /// <summary>
        /// The shared gateway session, created on first use within the current generation.
        /// </summary>
        private SOLNOTECHttp http() {
            onConsole?.Invoke("http");
            lock (syncPolling) {
                // A stale poll, whose generation has been overtaken, gets no session. Its get
                // calls then return null and it fails quietly.
                if (connectionAt != fGeneration) return null;
                if (fHttp != null) return fHttp;

                SOLNOTECHttp made = new SOLNOTECHttp(secure: true, ignoreCertificates: true) {
                    onConsole = onConsole,
                    onException = onException,
                    TimeOut = timeoutSeconds
                };

                // A gateway that needs a token is read over https, and older firmware over plain
                // http. Both use the port given to Link.
                if (!made.Link(baseUrl(needsToken ? "https" : "http", Address, Port),
                        timeoutSeconds, "application/json")) {
                    made.Dispose();
                    return null;
                } // if

                // The bearer header is added only when a token is required and one is held. Older
                // firmware is read without credentials.
                if (needsToken && Token.Length > 0) made.AddBearerAuthentication(Token);
                fHttp = made; // published last, so a sibling never sees a connection not yet whole
                return made;
            } // lock syncPolling
        } // http

        /// <summary>
        /// GET with one policy: a 401 on a gateway that needs a token renews the
        /// token once through the saved login and runs again. quiet suppresses the
        /// failure log and the renewal.
        /// </summary>
        private JToken get(string path, bool quiet) {
            onConsole?.Invoke("get : " + path);

            // Reset first, so a get that returns early because there is no session leaves 0
            // instead of an older status.
            lastHttpStatus = 0;
            // At most two passes: the original request, and one repeat after a successful relogin.
            for (int attempt = 0; attempt < 2; attempt++) {
                SOLNOTECHttp site = http();
                if (site == null) return null;

                string answer;
                bool answered;
                bool succeeded;
                int code;
                string wire;
                // Locking the session keeps the request and the read of its Answered, Succeeded
                // and Status together, so the three describe the same call.
                lock (site) {
                    answer = site.getString(path, 1);
                    answered = site.Answered;
                    succeeded = site.Succeeded;
                    code = site.Status;
                    wire = answered ? "failed, answer : " + code : site.NoAnswerReason;
                } // lock site

                // Recorded before any return below, so callers see the status of this request even
                // when the body failed to parse.
                lastHttpStatus = answered ? code : 0;
                if (succeeded) {
                    try { return JToken.Parse(answer ?? string.Empty); }
                    catch {
                        onConsole?.Invoke("Enphase " + path + " answered malformed JSON");
                        return null;
                    } // try/catch parse
                } // if

                if (!quiet) onConsole?.Invoke("Enphase " + path + " : " + wire);

                // Only a 401 on a token-protected gateway, with quiet off, goes on to the renewal
                // logic. Every other failure returns null.
                if (code != 401 || !needsToken || quiet) return null;
                // A second 401 after renewing, or a 401 after this poll has already logged in,
                // means the account itself lacks access. Minted tokens latch authFailed once;
                // pinned ones are handled below.
                if (attempt > 0 || reloginTried) { // renewal did not take
                    if (pinnedToken.Length == 0 && !authFailed) {
                        authFailed = true;
                        onError?.Invoke("Enphase gateway " + SerialNumber +
                            " refused its installer token, even after a login, the " +
                            "account needs installer access to this gateway.");
                    }

                    return null;
                } // if

                // A pinned token is reported invalid once and never replaced, because logging in
                // would not change what is sent.
                if (pinnedToken.Length > 0) {
                    if (!authFailed) {
                        authFailed = true;
                        onInvalidToken?.Invoke();
                        onError?.Invoke("Enphase gateway " + SerialNumber +
                            " refused the installer token it was given, " +
                            "replace it with a valid one.");
                    } // if

                    return null; // an Enlighten login changes nothing about this one
                } // if

                // The retry happens only after relogin succeeds. setToken has then put the new
                // bearer header on the shared session, which the next pass reuses.
                if (!authFailed && userEmail.Length > 0 && relogin()) continue;

                return null;
            } // for

            return null;
        } // get

        /// <summary>
        /// Identifies the gateway if needed, reads its production document and
        /// meters, and publishes new and changed sensors.
        /// </summary>
        private bool poll(int generation) {
            onConsole?.Invoke("poll : " + generation + ", isLinked = " + isLinked);

            // A poll whose generation is already stale does nothing, not even resetting the flags
            // below.
            if (generation != fGeneration) return false;
            // Claims the shared session for this generation, so http() serves this poll.
            connectionAt = generation;
            reloginTried = false;

            List<SOLNOTECBaseDevice> outcome = new List<SOLNOTECBaseDevice>();
            // Refilled by the parse methods. It ends up holding every sensor that got data during
            // this poll.
            fAllSensors.Clear();

            try {

                // identified before login, the firmware decides whether a token is needed
                if (SerialNumber.Length == 0) {
                    string serial, model, firmware;
                    bool? answered = identify(Address, Port, timeoutSeconds,
                        out serial, out model, out firmware);

                    // Silence is reported as an invalid address. An answer without a serial is
                    // reported as the wrong device.
                    if (answered != true) {
                        if (generation != fGeneration) return false; // Disposed during identify
                        if (answered == false) onError?.Invoke("Enphase " + Address +
                            " answered but does not identify as an Envoy/IQ Gateway, " +
                            "verify the address is the gateway itself.");
                        else onInvalidIP?.Invoke();
                        return false;
                    } // if

                    SerialNumber = serial;
                    Model = model;
                    FirmwareVersion = firmware;
                    // For example, firmware "D7.6.175" gives major 7 and needs a token, while
                    // "R5.0.62" gives 5 and is read without one.
                    needsToken = firmwareMajor(firmware) >= 7; // 5.x reads are open

                    Name = "Envoy " + serial;
                    onConsole?.Invoke("Firmware : " + firmware + " (" + model + ", "
                        + serial + ") requires installer auth = " + needsToken);
                } // if

                if (generation != fGeneration) return false; // Disposed during identify
                // No usable token means no reads are attempted, so the poll fails and the timer
                // backs off.
                if (needsToken && !getToken()) return false;

                JObject info = get("/production.json", false) as JObject;
                // A 404 from this generation means the gateway has no production document, so a
                // minimal one is built from the consumption report. Other failures are not retried
                // this way.
                if (info == null && generation == fGeneration && lastHttpStatus == 404)
                    info = synthesizeInfo();

                if (info == null || generation != fGeneration) return false;

                parse(info, outcome);
                parseInventory(outcome);
                parseBatteries(outcome);

            } catch (Exception ex) {
                onException?.Invoke("poll", ex);
                return false;
            }

            if (generation != fGeneration) return false;

            lock (syncPolling) {
                if (generation != fGeneration) return false;
                if (!isLinked) {
                    isLinked = true;
                    onConsole?.Invoke("Linked : " + Name);
                }
                isOnline = true;
            } // lock syncPolling

            // A sensor is new if its ID has never been announced. knownIds is cleared by Link, so
            // every sensor is announced again after relinking.
            var discovered = fSensors().Where(sensor => !knownIds.Contains(sensor.ID)).ToList();

            foreach (EnphaseSensor sensor in discovered) knownIds.Add(sensor.ID);

            // sensors back after a silence are published again
            foreach (EnphaseSensor silent in fAllSensors) {
                // After goOnline(false) marked sensors unavailable, any sensor that got data this
                // poll is made available again and queued for an update even if its values did not
                // change.
                if (!silent.isAvailable) {
                    silent.isAvailable = true;
                    if (!outcome.Contains(silent)) outcome.Add(silent);
                } // if
            } // foreach

            // Last check before callbacks run, so a poll overtaken during parsing never publishes.
            if (generation != fGeneration) return false;

            foreach (EnphaseSensor sensor in discovered) onAdd?.Invoke(sensor);
            // New sensors are reported only through onAdd. Every other changed or revived sensor
            // is reported once through onUpdate; Distinct removes duplicates where a sensor was
            // added to the list more than once.
            foreach (SOLNOTECBaseDevice sensor in outcome.Distinct()
                    .Where(device => !discovered.Contains(device as EnphaseSensor)))
                onUpdate?.Invoke(sensor);

            onStatus?.Invoke(this);
            return true;
        } // poll

        /// <summary>
        /// Picks meter entries out of the production document and turns them into the production,
        /// grid and house sensors. Each sensor is created the first time its data appears and then
        /// updated in place.
        /// </summary>
        private void parse(JObject info, List<SOLNOTECBaseDevice> delta) {
            onConsole?.Invoke("parse");

            JObject inverters = null, producing = null;
            // The inverters entry is taken whatever its count. A production meter entry counts
            // only when it has active meters, so an installed but idle meter is ignored.
            foreach (JToken entry in info["production"] as JArray ?? new JArray()) {
                string kind = SOLNOTECJson.text(entry["type"]);
                double? active = SOLNOTECJson.number(entry["activeCount"]);
                bool counted = active.GetValueOrDefault() > 0;

                if (kind == "inverters") inverters = entry as JObject;
                else if (kind == "eim" && counted && SOLNOTECJson.text(entry["measurementType"]) == "production")
                    producing = entry as JObject;
            } // foreach

            JObject netting = null, measuring = null;
            // Only consumption meters with active units count: the net meter gives the grid legs
            // and the total meter gives house use.
            foreach (JToken entry in info["consumption"] as JArray ?? new JArray()) {
                if (SOLNOTECJson.text(entry["type"]) != "eim") continue;

                double? active = SOLNOTECJson.number(entry["activeCount"]);
                if (active.GetValueOrDefault() <= 0) continue;

                string allow = SOLNOTECJson.text(entry["measurementType"]);
                if (allow == "net-consumption") netting = entry as JObject;
                else if (allow == "total-consumption") measuring = entry as JObject;
            } // foreach

            // Production, the production meter when present, the inverters otherwise
            double? producedW = SOLNOTECJson.number((producing ?? inverters)?["wNow"]);
            // Power is rounded and clamped so it is never below 0. Energy is converted from Wh to
            // kWh with 2 decimals, so 12345678 Wh becomes 12345.68.
            if (producedW.HasValue) {
                double? producedWh = SOLNOTECJson.number(producing?["actEnergyDlvd"]);
                // A lifetime energy of 0 or less from the meter falls back to the inverters'
                // figure.
                if (!(producedWh > 0)) producedWh = SOLNOTECJson.number(inverters?["actEnergyDlvd"]);

                if (Production == null) {
                    Production = sensor("production", "Production");
                    Production.powerMeter.hasPower = true;
                    Production.powerMeter.hasEnergy = true;
                } // if

                // A sensor is added to delta only when update returns true.
                if (Production.update(Math.Max(0, Math.Round(producedW.Value)),
                        producedWh != null ? Math.Round(producedWh.Value / 1000, 2) : (double?) null))
                    delta.Add(Production);

                // The inverter count comes from the inverters entry even when power came from the
                // meter. It is passed as null when that entry is missing.
                double? inverterCount = SOLNOTECJson.number(inverters?["activeCount"]);
                if (Production.updateInverters(inverterCount.HasValue ? (int) inverterCount.Value : (int?) null))
                    delta.Add(Production);

                fAllSensors.Add(Production);
            } // if

            // Grid Import and Export, both legs of the net consumption meter
            double? importW = SOLNOTECJson.number(netting?["wNow"]);
            // The net meter's power is positive when importing and negative when exporting. The
            // grid sensors only appear once that meter reports.
            if (importW != null) {
                if (GridImport == null) {
                    GridImport = sensor("grid_import", "Grid Import");
                    GridExport = sensor("grid_export", "Grid Export");

                    // Both legs are created together, so GridExport exists whenever GridImport
                    // does.
                    foreach (EnphaseSensor leg in new[] { GridImport, GridExport }) {
                        leg.powerMeter.hasPower = true;
                        leg.powerMeter.hasEnergy = true;
                    } // foreach
                } // if

                // Import gets the positive part of the net power and export the negative part. A
                // net of -1500 W gives import 0 and export 1500.
                if (GridImport.update(Math.Max(0, Math.Round(importW.Value)), (double?) null))
                    delta.Add(GridImport);

                // No energy is passed here. parseInventory supplies the lifetime totals afterwards
                // through updateEnergy.
                if (GridExport.update(Math.Max(0, Math.Round(-importW.Value)), (double?) null))
                    delta.Add(GridExport);

                fAllSensors.Add(GridImport);
                fAllSensors.Add(GridExport);
            } // if

            // House Use, the total consumption meter, or production plus import
            double? houseW = SOLNOTECJson.number(measuring?["wNow"]);
            double? houseWh = SOLNOTECJson.number(measuring?["actEnergyDlvd"]);

            // A total meter giving exactly the net reading is treated as unreliable. House use is
            // then production plus net, so production 3000 W and net -1200 W give 1800 W, and
            // energy is dropped.
            if (houseW.HasValue && importW.HasValue && producedW.HasValue && houseW.Value == importW.Value) {
                // total meter reading the same as the net meter
                houseW = producedW.Value + importW.Value;
                houseWh = null;
            } // if

            // With no total meter the same sum is used. With no net meter or no production figure,
            // house use is not reported at all.
            if (!houseW.HasValue && importW.HasValue && producedW.HasValue)
                houseW = producedW.Value + importW.Value;

            if (houseW.HasValue) {
                if (HouseUse == null) {
                    HouseUse = sensor("house_use", "House Use");
                    HouseUse.powerMeter.hasPower = true;
                    // Whether house use reports energy is fixed when the sensor is created, and
                    // depends on the total meter's energy being available on that first reading.
                    HouseUse.powerMeter.hasEnergy = houseWh.HasValue;
                } // if

                if (HouseUse.update(Math.Max(0, Math.Round(houseW.Value)),
                        houseWh != null ? Math.Round(houseWh.Value / 1000, 2) : (double?) null))
                    delta.Add(HouseUse);

                fAllSensors.Add(HouseUse);
            } // if
        } // parse

        /// <summary>
        /// Stands in for the production document when it is missing. It maps the consumption
        /// report's current power and lifetime energy into a single inverters entry, so parse
        /// produces only the production sensor.
        /// </summary>
        private JObject synthesizeInfo() {
            onConsole?.Invoke("synthesizeInfo");
            // The request is not quiet, so a 401 here can still trigger a renewal through get.
            JObject head = get("/meters/reports/consumption", false) as JObject;
            double? flat = SOLNOTECJson.number(head?["currW"]);
            if (flat == null) return null;

            // The report's values are copied as they are, so parse applies the usual rounding and
            // the Wh to kWh conversion.
            JObject measure = new JObject {
                ["type"] = "inverters",
                ["wNow"] = head["currW"],
                ["actEnergyDlvd"] = head["whLifetime"]
            };

            return new JObject { ["production"] = new JArray(measure) };
        } // synthesizeInfo

        /// <summary>
        /// Reads the lifetime import and export energy of the net consumption
        /// meter. Best effort, a failed read keeps the readings already taken.
        /// </summary>
        private void parseInventory(List<SOLNOTECBaseDevice> delta) {
            onConsole?.Invoke("parseInventory");
            // Needs the grid sensors, which exist only after the net meter has reported.
            if (GridImport == null) return;

            JArray meters = get("/ivp/meters?deleted=0", true) as JArray;
            if (meters == null) return;

            string meterId = null;
            // Finds the enabled net-consumption meter. If several match, the last one in the list
            // wins.
            foreach (JToken row in meters) {
                if (SOLNOTECJson.text(row["measurementType"]) == "net-consumption" &&
                        SOLNOTECJson.text(row["state"]) == "enabled")
                    meterId = SOLNOTECJson.text(row["eid"]);
            } // foreach

            if (meterId == null) return;

            JArray readings = get("/ivp/meters/readings", true) as JArray;
            if (readings == null) return;

            // Readings are matched to that meter by its eid. A missing reading leaves the grid
            // energy unchanged.
            JToken reading = readings.FirstOrDefault(row => SOLNOTECJson.text(row["eid"]) == meterId);
            if (reading == null) return;

            double? importedWh = SOLNOTECJson.number(reading["whImported"]);
            double? exportedWh = SOLNOTECJson.number(reading["whExported"]);

            // Lifetime Wh become kWh with 2 decimals. Import and export are updated independently,
            // so either one can be missing.
            if (importedWh.HasValue && GridImport.updateEnergy(Math.Round(importedWh.Value / 1000, 2)))
                delta.Add(GridImport);

            if (exportedWh.HasValue && GridExport.updateEnergy(Math.Round(exportedWh.Value / 1000, 2)))
                delta.Add(GridExport);
        } // parseInventory

        /// <summary>
        /// Reads the battery units and the aggregate figures, keeping one sensor per unit. With two
        /// or more units it also keeps a total sensor.
        /// </summary>
        private void parseBatteries(List<SOLNOTECBaseDevice> delta) {
            onConsole?.Invoke("parseBatteries : " + batteriesAbsent);
            // Once batteries have been ruled out, later polls skip these reads until the next
            // Link.
            if (batteriesAbsent) return;

            JArray totals = get("/ivp/ensemble/secctrl", true) as JArray;
            // Only a 4xx before any battery was ever seen rules batteries out. A timeout or 5xx
            // just skips this poll.
            if (totals == null) {
                // a 4xx before any battery was seen means the site has none
                if (Batteries.Count == 0 && lastHttpStatus >= 400 && lastHttpStatus < 500)
                    batteriesAbsent = true;
                return;
            } // if

            List<JToken> present = new List<JToken>();
            // Only units listed under the IQ_BATTERY device type are kept. The type is compared in
            // upper case, so its case does not matter.
            foreach (JToken device in totals) {
                if ((SOLNOTECJson.text(device["type"]) ?? string.Empty).ToUpperInvariant() != "IQ_BATTERY") continue;
                foreach (JToken unit in device["devices"] as JArray ?? new JArray()) present.Add(unit);
            } // foreach

            // An empty unit list rules batteries out only if none was ever seen. A site that had
            // units keeps its sensors.
            if (present.Count == 0) {
                if (Batteries.Count == 0) batteriesAbsent = true;
                return;
            } // if

            int ordinal = 0;
            foreach (JToken entry in present) {
                ordinal++;
                // A unit without a serial is named by its position, so the same slot keeps the
                // same ID only while the list order stays the same.
                string serial = SOLNOTECJson.text(entry["serial_num"]) ?? "Battery " + ordinal;
                string id = "battery_" + serial;

                EnphaseSensor unit = Batteries.FirstOrDefault(probe => probe.ID == id);

                if (unit == null) {
                    // The display name is fixed at creation: "Battery" when it is the only unit
                    // reported, otherwise "Battery" plus its position.
                    unit = sensor(id, present.Count > 1 ? "Battery " + ordinal : "Battery");
                    unit.SerialNumber = serial;
                    unit.Model = SOLNOTECJson.text(entry["device_type"]) ?? "Encharge";
                    unit.FirmwareVersion = SOLNOTECJson.text(entry["sw_version"]) ?? string.Empty;
                    unit.hasBatteryLevel = true;
                    unit.hasTemperature = entry["temperature"] != null;
                    unit.isCelsius = true;
                    Batteries.Add(unit);
                } // if

                double? level = SOLNOTECJson.number(entry["soc"]);           // already 0..100
                double? temp = SOLNOTECJson.number(entry["temperature"]);    // deg C

                // The level is passed through as reported. Temperature is passed as well, though
                // hasTemperature was fixed at creation from whether the first reading had one.
                if (unit.update(level, null, temp)) delta.Add(unit);
                fAllSensors.Add(unit);
            } // foreach

            // Quiet read of the aggregate figures. A failure leaves charge and reserve null, and
            // the fallbacks below apply.
            JObject figures = get("/production/batteries?locale=en", true) as JObject;
            JToken pack = figures?["production"]?["storage"]?["aggregate"];
            JToken zone = figures?["production"]?["agg_soc"];

            double? charge = SOLNOTECJson.number(pack);
            double? reserve = SOLNOTECJson.number(zone);

            // With one unit no total sensor is made. The aggregate storage figure, negated and
            // divided by 1000, goes onto that unit instead.
            if (Batteries.Count == 1) { // a lone unit is its own total
                if (charge != null && Batteries[0].update(null, -charge.Value / 1000, null))
                    delta.Add(Batteries[0]);
                return;
            }

            if (BatteryTotal == null) {
                BatteryTotal = sensor("battery_total", "Battery Total");
                BatteryTotal.hasBatteryLevel = true;
                BatteryTotal.powerMeter.hasPower = true;
            } // if

            // Without an aggregate level, the unit levels are averaged and rounded to even. Levels
            // of 80 and 65 give 72.5, which rounds to 72. Units without a level are skipped, and
            // if none has one the result is 0.
            if (reserve == null)
                reserve = Math.Round(Batteries.Where(unit => unit.batteryLevel != null)
                    .Select(unit => unit.batteryLevel.Value).DefaultIfEmpty(0).Average());

            // The total gets the same negated and divided-by-1000 storage figure, with no
            // temperature.
            if (BatteryTotal.update(reserve, charge != null ? -charge.Value / 1000 : (double?) null, null))
                delta.Add(BatteryTotal);

            fAllSensors.Add(BatteryTotal);
        } // parseBatteries

        /// <summary>
        /// Every sensor is created with this controller as its owner and with the current console
        /// callback.
        /// </summary>
        private EnphaseSensor sensor(string id, string name) {
            onConsole?.Invoke("sensor : " + id);
            return new EnphaseSensor(this, id, name) { onConsole = onConsole };
        } // sensor

        #endregion

        #region Online

        /// <summary>
        /// Lists the existing sensors in a fixed order: production, grid import and export, house
        /// use, each battery, then the battery total. Sensors not created yet are skipped.
        /// </summary>
        private IEnumerable<EnphaseSensor> fSensors() {
            if (Production != null) yield return Production;
            if (GridImport != null) yield return GridImport;
            if (GridExport != null) yield return GridExport;
            if (HouseUse != null) yield return HouseUse;
            foreach (EnphaseSensor battery in Batteries) yield return battery;
            if (BatteryTotal != null) yield return BatteryTotal;
        } // fSensors

        /// <summary>
        /// Sets every sensor's availability to value and publishes each one that changed. Passing
        /// false also clears isOnline.
        /// </summary>
        private void goOnline(bool value) {
            onConsole?.Invoke("goOnline " + value);
            if (value == false) isOnline = false;

            // ToList takes a snapshot, so the callbacks can run without the sequence changing
            // under them.
            foreach (EnphaseSensor sensor in fSensors().ToList()) {
                // Sensors already in the requested state are skipped, so repeated calls publish
                // nothing new.
                if (sensor.isAvailable == value) continue;
                sensor.isAvailable = value;

                // Changes are published only after the first successful link, since sensors not
                // yet announced through onAdd must not get updates.
                if (isLinked) onUpdate?.Invoke(sensor);
            }
        } // goOnline

        #endregion

    } // SOLNOTECEnphase

    #endregion

} // SOLNOTEC.Devices
