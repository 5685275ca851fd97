/*
 * Defines a device that opens, closes and stops, such as a shade, with a position from 0 (closed)
 * to 100 (open). The commands are empty hooks for a subclass to override, and none checks hasStop.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        public SOLNOTECTriStateDevice()
            : base()
        {
        }

        public double position { get; set; }

        public virtual void setOpen()
        {
        }

        public virtual void setClose()
        {
        }

        public virtual void setStop()
        {
        }

        public virtual void setPosition(double position)
        {
        }
    }
}
