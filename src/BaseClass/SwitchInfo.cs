/*
 * A companion to a paired switch that follows the switch's info flag. Link takes the console callback
 * (exceptions are not raised here), handleInfo stores the flag the user applied, and Update reports it.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SwitchInfo
    {
        private Action<string> _onConsole;

        /// <summary>
        /// The last info value applied, false until one is.
        /// </summary>
        public bool isInfo { get; private set; }

        public void Link(Action<string> console, Action<string, Exception> exception)
        {
            _onConsole = console;
        }

        public void handleInfo(bool info)
        {
            isInfo = info;
            _onConsole?.Invoke($"SwitchInfo info={info}");
        }

        public void Update()
        {
            _onConsole?.Invoke($"SwitchInfo update info={isInfo}");
        }
    }
}
