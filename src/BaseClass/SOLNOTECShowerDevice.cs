/*
 * A shower, switched on and off like a relay.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECShowerDevice : SOLNOTECRelayDevice
    {
        public SOLNOTECShowerDevice()
            : base()
        {
        }
    }
}
