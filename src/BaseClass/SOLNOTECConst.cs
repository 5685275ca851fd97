/*
 * Console texts shared by the device classes.
 */
namespace SOLNOTEC.BaseClass
{
    public static class SOLNOTECConst
    {
        /// <summary>
        /// {0} device name, {1} list item, {2} number of buttons.
        /// </summary>
        public const string FEEDBACK_UI_LIST_RECEIVED = "{0}: new list '{1}' with {2} buttons";
        public const string MESSAGE_SET_MODE_ON_UI_LIST_RECEIVED = "Set mode on ";
        public const string MESSAGE_SET_MODE_ON_UI_LIST = " list to ";
    }
}
