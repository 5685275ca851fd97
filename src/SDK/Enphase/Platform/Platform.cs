/*
 * Connects the controller to a solar gateway. The constructor registers the configuration fields,
 * wires the SOLNOTECEnphase client's callbacks to handlers here, and installs resetLink as the
 * apply handler. On apply, resetLink reads the address, port, credentials, token and polling
 * interval, checks them, and starts linkNow in the background, which hands them to the client. The
 * volatile generation counter and quit flag let a scheduled retry (retryLink) stop once newer settings
 * are applied or the platform is disposed. Devices the client reports come back through
 * pairWithDevice, and tokens it reports are stored per username and IP by saveToken.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Device;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.SDK.Support;
using SOLNOTEC.Support;
using System;
using System.Reflection;
using SOLNOTEC.SDK.Enphase.Platform.Resources;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Enphase.Platform
{
    public partial class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Prototype device handed to the base constructor; being static, it exists before that
        /// base call runs.
        /// </summary>
        static SOLNOTECBaseDevice protoDevice = new SOLNOTECBaseDevice
        {
            Name = "Enphase Dataport",
            URL = "http://203.0.113.82/cgi-bin/dl_cgi"
        };

        /// <summary>
        /// Set by Dispose and read by retryLink, linkNow and pairWithDevice, which can run off the
        /// caller's thread, hence volatile.
        /// </summary>
        private volatile bool quit = false;
        private readonly SOLNOTECEnphase enphase = new SOLNOTECEnphase();
        /// <summary>
        /// Bumped on every relevant apply; retryLink compares its captured value to drop stale retries.
        /// Example: an apply schedules a retry with 3, a later apply makes this 4, so that retry
        /// returns.
        /// </summary>
        private volatile int generation = 0;
        /// <summary>
        /// Key under which saveToken stores a token, in the form username:ip; linkNow sets it just
        /// before linking.
        /// </summary>
        private volatile string savedTokenKey = string.Empty;

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources, protoDevice, languageToken, userManualToken)
        {
            try
            {
                // Exceptions from any of these steps are reported through onException instead of
                // escaping the constructor.
                setup();

                settings();

                useApply(resetLink);
            }
            catch (Exception e)
            {
                onException(dictionaryToken, e);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke(disposalToken);

            // Raised before the client is disposed so background link and pairing paths return
            // early.
            quit = true;

            enphase.Dispose();

            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke(debugToken);

            base.handleDebug();

            // Gives the client the current console delegate again after the base handler runs.
            enphase.setConsole(onConsole);
        }

        private void setup()
        {
            onConsole?.Invoke(setupToken);

            beginPlatform();

            Configuration.establishIP(string.Empty, 443);

            establishSOLNOTEC();

            Configuration.addString(loginUsernameKey, loginUsernameLabel, loginUsernameDefault, string.Empty, false, false);

            Configuration.addString(loginPasswordKey, loginPasswordLabel, loginPasswordDefault, string.Empty, false, false);

            Configuration.addString(tokenKey, tokenLabel, tokenDefault, string.Empty, false, false);

            Configuration.errorsOn(checkConnectivityLabel, loginUsernameKey, loginPasswordKey);

            Configuration.errorsOn(checkTokenLabel, tokenKey);

            Configuration.addPollingSeconds(60, 30, 3600, pollingLabel);

            Configuration.addNativeSensors();

            // Saved-value store shared by saveToken, resetLink and linkNow for tokens.
            Configuration.addSaved(tokenFilesTag, string.Empty);

            endPlatform();
        }

        private void settings()
        {
            onConsole?.Invoke(settingsToken);

            FillIns fillins = new FillIns(Assembly.GetExecutingAssembly(), userManualToken);

            // User-manual parameters override the client's URLs, and the current value is the
            // fallback when a parameter is absent.
            enphase.LoginUrl = fillins.getParameter(urlLoginKey, enphase.LoginUrl);

            enphase.TokenUrl = fillins.getParameter(urlTokenKey, enphase.TokenUrl);

            enphase.onException = onException;

            enphase.onError = onError;

            enphase.onInvalidIP = invalidIPAddress;

            enphase.onInvalidLogin = invalidUsernamePassword;

            enphase.onInvalidToken = invalidToken;

            enphase.onToken = saveToken;

            enphase.onAdd = pairWithDevice;

            enphase.onUpdate = onUpdate;

            enphase.onBegin = linkBegun;

            enphase.onEnd = linkEnded;

            enphase.setConsole(onConsole);
        }

        private void saveToken(string token)
        {
            onConsole?.Invoke(saveTokenToken);

            // Uses whatever key linkNow last set, so the token is filed under the username and IP
            // being linked.
            Configuration.storeSavedFor(tokenFilesTag, savedTokenKey, token, ConfigurationController);
        }

        private void resetLink(ApplyConfigurationAction action, string stepName)
        {
            onConsole?.Invoke($@"{debugLabel}{languageToken}: {action}: '{stepName}'");

            // Only link or TCP apply steps lead to a relink; every other step is ignored.
            if (!(isLinkStep(action, stepName) || isTcpStep(action, stepName))) return;

            if (getErrors().Count > 0) return;

            var ip = SOLNOTECEnphase.clean(Configuration.getString(ipAddressKey));

            var port = (int)Configuration.getLong(portKey);

            var username = (Configuration.getString(loginUsernameKey) ?? string.Empty).Trim();

            var password = Configuration.getString(loginPasswordKey) ?? string.Empty;

            var token = (Configuration.getString(tokenKey) ?? string.Empty).Trim();

            var interval = Configuration.getPollingSeconds();

            // Fingerprint of every setting; if it equals linkedKey, nothing changed and no relink
            // happens.
            var key = $@"{ip}:{port}:{username}:{password}:{token}:{interval}";

            // Incremented before the unchanged-key check, so even an apply with the same settings
            // abandons any earlier scheduled retry.
            var gen = ++generation;

            linkDone();

            if (key == linkedKey) return;

            if (ip == string.Empty)
            {
                invalidIPAddress();

                return;
            }

            // Unreachable address: report it and schedule a retry that carries this generation.
            if (enphase.checkAddress(ip, port) == false)
            {
                noAnswer(ipAddressKey, SOLNOTECEnphase.invalidIPAddress);

                linkAgain(() => retryLink(ip, port, username, password, token, interval, key, gen));

                return;
            }

            // A typed token takes precedence. Otherwise the credentials are checked only when a
            // username is given and nothing is saved for username:ip, so a saved token skips the
            // login check.
            if (token.Length > 0)
            {
                if (enphase.checkToken(ip, port, token) == false)
                {
                    invalidToken();

                    return;
                }
            }
            else
            {
                if (username.Length > 0 && Configuration.getSavedFor(tokenFilesTag, tokenKeyFor(username, ip)) == string.Empty)
                {
                    if (enphase.checkLogin(username, password) == false)
                    {
                        invalidUsernamePassword();

                        return;
                    }
                }
            }

            linkInBackground(key, () => linkNow(ip, port, username, password, token, interval));
        }

        private static string tokenKeyFor(string username, string ip)
        {
            return $@"{username}:{ip}";
        }

        /// <summary>
        /// Retry path: links again once the address answers.
        /// </summary>
        private void retryLink(string ip, int port, string username, string password, string token, int pollingSeconds, string key, int gen)
        {
            onConsole?.Invoke($@"{debugLabel}{languageToken}: {ip}:{port}");

            if (quit || gen != generation) return;

            if (enphase.checkAddress(ip, port) == false)
            {
                onError($@"{languageToken}: {ip}:{port}: {SOLNOTECEnphase.invalidIPAddress}");

                linkAgain(() => retryLink(ip, port, username, password, token, pollingSeconds, key, gen));

                return;
            }

            // Generation is checked again because checkAddress may take time while newer settings
            // arrive.
            if (gen == generation) linkInBackground(key, () => linkNow(ip, port, username, password, token, pollingSeconds));
        }

        private void linkNow(string ip, int port, string username, string password, string token, int pollingSeconds)
        {
            onConsole?.Invoke($@"{debugLabel}{languageToken}: {ip}:{port}: {username}: {token.Length}: {pollingSeconds}");

            if (quit) return;

            try
            {
                // Set before the client links so a token it reports during Link is saved under
                // this username and IP.
                savedTokenKey = tokenKeyFor(username, ip);

                enphase.pollingSeconds = pollingSeconds;

                // A saved token is looked up only when a username is set; otherwise an empty
                // string is passed.
                enphase.Link(ip, port, username, password, token, username.Length > 0 ? Configuration.getSavedFor(tokenFilesTag, savedTokenKey) : string.Empty);

                // If disposal happened during Link, the client is disposed again once Link
                // returns.
                if (quit) enphase.Dispose();
            }
            catch (Exception e)
            {
                onException(checkLinkLabel, e);
            }
        }

        private void pairWithDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{addDeviceLabel} {device.ID}: {device.Name}");

            try
            {
                if (quit) return;

                // A device that is already paired only receives an update instead of being paired
                // again.
                if (filterPairedDevice(device))
                {
                    onUpdate(device);

                    return;
                }

                pairDevice(device, () => getNewPlatformExtension(device));
            }
            catch (Exception e)
            {
                onException(addDeviceLabel, e);
            }
        }

        private IPlatformExtension getNewPlatformExtension(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(getNewPlatformExtensionToken + device.ID);

            // Only EnphaseSensor devices get a paired-sensor extension; any other type yields
            // null.
            switch (device)
            {
                case EnphaseSensor sensor:
                    return new CPLLCSDKPairedSensor(this, sensor, isTesting);

                default:
                    return null;
            }
        }

        private void invalidIPAddress()
        {
            // The message includes the client's current Address between the two text tokens.
            onError(invalidIPAddressToken + enphase.Address + invalidIPAddressInstructionsToken);
        }

        private void invalidUsernamePassword()
        {
            onError(invalidUsernamePasswordToken);
        }

        private void invalidToken()
        {
            onError(invalidTokenToken);
        }
    }
}
