/*
 * A snow-melt system, switched on and off like a relay.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSnowMeltDevice : SOLNOTECRelayDevice
    {
        public SOLNOTECSnowMeltDevice()
            : base()
        {
        }
    }
}
