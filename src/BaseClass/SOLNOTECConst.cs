using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public static class SOLNOTECConst
    {
    }
}
