using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileEvent
    {
    }
    public enum SOLNOTECFileChange { Created, Changed, Deleted, Renamed }
}
