using System;
using System.Collections.Generic;
using SOLNOTEC.SDK;

namespace SOLNOTEC.Extension
{
    /// <summary>
    /// A pair of owner events for a yes/no state: the first fires when the state becomes true,
    /// the second when it becomes false. The first state seen, and the first after Reset, fires
    /// nothing.
    /// </summary>
    public class SOLNOTECChangeEvent
    {
        private readonly ICPLLCOwner owner;
        private readonly string keyTrue;
        private readonly string keyFalse;
        private bool? last;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private SOLNOTECChangeEvent(ICPLLCOwner owner, string keyTrue, string keyFalse)
        {
            this.owner = owner;
            this.keyTrue = keyTrue;
            this.keyFalse = keyFalse;
        }

        public static SOLNOTECChangeEvent create(ICPLLCOwner owner, string keyTrue, string textTrue, string keyFalse, string textFalse, Action<string> console, Action<string, Exception> onException)
        {
            owner.Events[keyTrue] = new SOLNOTECEvent(owner, keyTrue, textTrue, true);
            owner.Events[keyFalse] = new SOLNOTECEvent(owner, keyFalse, textFalse, true);
            return new SOLNOTECChangeEvent(owner, keyTrue, keyFalse) { onConsole = console, onException = onException };
        }

        public void Update(bool state)
        {
            var previous = last;
            last = state;
            if (previous == null || previous == state) return;
            var key = state ? keyTrue : keyFalse;
            onConsole?.Invoke("change event " + key);
            try
            {
                if (owner.Events.TryGetValue(key, out var raised)) raised.Trigger();
            }
            catch (Exception ex) { onException?.Invoke("change event " + key, ex); }
        }

        public void Reset() { last = null; }
    }
}
