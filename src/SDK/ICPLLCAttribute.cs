using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    public interface ICPLLCAttribute
    {
    }
    public class SOLNOTECAttribute<T> : ICPLLCAttribute
    {
    }
}
