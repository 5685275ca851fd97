using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A numeric range with a step and a current value, such as a camera's pan or a fan's speed.
    /// </summary>
    public class SOLNOTECRange
    {
        public double min;
        public double max;
        public double step;
        public double value;
    }
}
