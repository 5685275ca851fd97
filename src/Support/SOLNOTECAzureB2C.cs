using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Reads the tokens that the cloud sign-in service issues: JSON web tokens of three
    /// base64url parts, header.claims.signature.
    /// </summary>
    public static class SOLNOTECAzureB2C
    {
        /// <summary>
        /// The token's claims (its middle part), or an empty object when it is not a readable
        /// token. The signature is not checked; the service that takes the token does that.
        /// </summary>
        public static JObject claims(string token)
        {
            try
            {
                var parts = (token ?? string.Empty).Split('.');
                if (parts.Length != 3) return new JObject();
                var body = parts[1].Replace('-', '+').Replace('_', '/');
                body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body)));
            }
            catch (Exception)
            {
                return new JObject();
            }
        }
    }
}
