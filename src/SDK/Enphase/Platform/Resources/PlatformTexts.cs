/*
 * Holds the English texts the Enphase platform gives installers as item labels, help lines and
 * error messages; being const, they are folded into Platform's constants.
 */
namespace SOLNOTEC.SDK.Enphase.Platform.Resources
{
    /// <summary>
    /// What the Enphase platform shows to installers: item titles and help, and its error
    /// messages.
    /// </summary>
    public static class PlatformTexts
    {
        public const string loginUsername = "Enlighten email";
        /// <summary>
        /// The empty-email rule here matches tokenHelp: a token replaces the email and password.
        /// </summary>
        public const string loginUsernameHelp = "Email address of the Enlighten account; leave it empty when a token is given";
        public const string loginPassword = "Enlighten password";
        public const string loginPasswordHelp = "Password of the Enlighten account";
        public const string token = "Gateway token";
        public const string tokenHelp = "A token for the gateway, used instead of the email address and password";
        public const string polling = "Seconds between readings of the gateway";
        /// <summary>
        /// Ends with an opening quote, and invalidIPAddressInstructions begins with the closing
        /// one, so the address is placed between the two texts.
        /// </summary>
        public const string invalidIPAddress = "No Enphase gateway answers at '";
        public const string invalidIPAddressInstructions = "'; check the gateway's IP address or host name and that it is on this network";
        public const string invalidUsernamePassword = "Enlighten refused the email address and password";
        public const string invalidToken = "The gateway refused the token";
    }
}
