using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    public static class SOLNOTECEntityConvert
    {
    }
}
