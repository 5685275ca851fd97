using SOLNOTEC.SDK.Enphase.Platform.Resources;

namespace SOLNOTEC.SDK.Enphase.Platform
{
    /// <summary>
    /// The keys, trace markers and texts the platform reads.
    /// </summary>
    public partial class Platform
    {
        private const string languageToken = "Enphase";
        /// <summary>
        /// The section of the installer's fill-in parameters that belongs to this platform.
        /// </summary>
        private const string userManualToken = "Enphase";

        private const string dictionaryToken = "create";
        private const string disposalToken = "dispose";
        private const string debugToken = "debug";
        private const string setupToken = "setup";
        private const string settingsToken = "settings";
        private const string saveTokenToken = "save token";
        private const string getNewPlatformExtensionToken = "new extension ";
        private const string debugLabel = "debug ";
        private const string checkLinkLabel = "link";
        private const string addDeviceLabel = "add device";

        private const string loginUsernameKey = CPLLCIO.cErrLogin;
        private const string loginPasswordKey = "password";
        private const string tokenKey = CPLLCIO.cErrToken;
        private const string loginUsernameLabel = PlatformTexts.loginUsername;
        private const string loginUsernameDefault = PlatformTexts.loginUsernameHelp;
        private const string loginPasswordLabel = PlatformTexts.loginPassword;
        private const string loginPasswordDefault = PlatformTexts.loginPasswordHelp;
        private const string tokenLabel = PlatformTexts.token;
        private const string tokenDefault = PlatformTexts.tokenHelp;
        private const string pollingLabel = PlatformTexts.polling;

        /// <summary>
        /// Error kinds: a refused login shows on the email and password, a refused token on the
        /// token.
        /// </summary>
        private const string checkConnectivityLabel = CPLLCIO.cErrLogin;
        private const string checkTokenLabel = CPLLCIO.cErrToken;

        /// <summary>
        /// The saved value that keeps the last token with the username and address it is for.
        /// </summary>
        private const string tokenFilesTag = "tokens";

        /// <summary>
        /// Fill-in parameters that point the client at other login and token services.
        /// </summary>
        private const string urlLoginKey = "loginUrl";
        private const string urlTokenKey = "tokenUrl";

        private const string invalidIPAddressToken = PlatformTexts.invalidIPAddress;
        private const string invalidIPAddressInstructionsToken = PlatformTexts.invalidIPAddressInstructions;
        private const string invalidUsernamePasswordToken = PlatformTexts.invalidUsernamePassword;
        private const string invalidTokenToken = PlatformTexts.invalidToken;
    }
}
