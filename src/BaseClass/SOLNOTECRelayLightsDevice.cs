/*
 * An on/off device that also carries lights, the base of the fan device.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayLightsDevice : SOLNOTECRelayDevice
    {
        public SOLNOTECRelayLightsDevice()
            : base()
        {
        }
    }
}
