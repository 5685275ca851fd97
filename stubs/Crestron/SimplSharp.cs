// Stand-in for the host SDK (Crestron.SimplSharp): console and error log of the controller,
// written to the process console. Only the members this project calls.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }
    }

    public static class ErrorLog
    {
        public static void Error(string message) { Console.Error.WriteLine("Error: " + message); }
    }
}
