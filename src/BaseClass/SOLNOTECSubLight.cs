/*
 * One light that belongs to another device, such as a fireplace's main, up or down light. level
 * runs from 0 to 1. The commands are empty hooks for the owning device's subclass to override.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSubLight
    {
        public bool isPresent { get; set; }
        public bool hasLevel { get; set; }
        public bool isOn { get; set; }
        public double level { get; set; }

        public virtual void setOn(bool on)
        {
        }

        public virtual void setLevel(double level)
        {
        }
    }
}
