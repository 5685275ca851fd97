using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {

    /// <summary>
    /// A relay shown as presence, such as an occupied zone, with the page keys and icons its
    /// caller names; everything else it does as a switch.
    /// </summary>
    public class CPLLCSDKPairedPresence : CPLLCSDKPairedSwitch {

        public CPLLCSDKPairedPresence(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string ui, string iconOpen, string iconClose, string coverType, string uiTitle, string uiOpen, string uiOpenFeedback) : base(owner, device, testing, ui, iconOpen, iconClose, coverType, uiTitle, uiOpen, uiOpenFeedback) { }
    }
}
