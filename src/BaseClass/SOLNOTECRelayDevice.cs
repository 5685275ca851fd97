/*
 * Defines an on/off device. The state is the base class's isOn; setOn and setOff are empty hooks
 * for a subclass to override.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECRelayDevice()
            : base()
        {
        }

        public virtual void setOn()
        {
        }

        public virtual void setOff()
        {
        }
    }
}
