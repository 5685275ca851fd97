using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public class PCQueue<T>
    {
    }
}
