// Stand-in for the SOLNOTEC licensing service, which cannot be had here. A licence server that is
// not there grants nothing: every licence code is refused, so the driver stays unlicensed.
namespace SOLNOTEC.SDK.Support
{
    public static class SOLNOTECLicensing
    {
        /// <summary>Whether the licence code is valid for this driver model and controller: never.</summary>
        public static bool check(string code, string model, string id)
        {
            return false;
        }
    }
}
