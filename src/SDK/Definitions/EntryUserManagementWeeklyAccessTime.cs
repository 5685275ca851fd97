using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Definitions
{
    public class EntryUserManagementWeeklyAccessTime
    {
    }
}
