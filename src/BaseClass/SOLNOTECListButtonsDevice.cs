/*
 * Defines a device shown as a list of buttons, for example scenes or modes. items names the
 * buttons in order, and setPress is an empty hook for a subclass to override.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECListButtonsDevice()
            : base()
        {
        }

        public List<string> items { get; set; } = new List<string>();

        public virtual void setPress(string item)
        {
        }
    }
}
