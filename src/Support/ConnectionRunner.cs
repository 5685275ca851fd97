using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public class ConnectionRunner
    {
    }
}
