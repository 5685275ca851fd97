using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Definitions
{
    public enum EntryUserManagementAccessType { none }
    public enum EntryUserManagementErrorCode { none }
}
