/*
 * Narrows a device button list to an interlocked one: the newList override logs the request and
 * builds an interlock list, while Current and setMode reach that list through a cast that does
 * nothing if _list is another type.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;
    using static SOLNOTEC.BaseClass.SOLNOTECConst;

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(FEEDBACK_UI_LIST_RECEIVED, Source.Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(Settings, cover.coverType, 100, item, number);
        }

        public string Current
        {
            get
            {
                // Yields an empty string, never null, when _list is null or not an interlock list.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        public void setMode(string mode)
        {
            // The message is logged even when the cast fails and no mode is applied.
            onConsole?.Invoke(MESSAGE_SET_MODE_ON_UI_LIST_RECEIVED + Source.Name + MESSAGE_SET_MODE_ON_UI_LIST + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
