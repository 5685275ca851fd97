using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The callbacks a linked client reports through to its platform: console and exception
    /// output, user errors, the rejected address, login or token, devices found and updated, and
    /// the start and end of a link. It is a device itself: the address, identity and polling
    /// interval of what it links to.
    /// </summary>
    public class SOLNOTECBaseActions : SOLNOTECBaseDevice, IDisposable
    {
        /// <summary>
        /// The message for an address at which nothing answers.
        /// </summary>
        public const string invalidIPAddress = "nothing answers at this address";

        public Action<string> onError;

        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action onInvalidToken;

        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public Action onBegin;
        public Action onEnd;

        /// <summary>
        /// True while the client has a working link to its device.
        /// </summary>
        public bool isLinked;

        /// <summary>
        /// True while the device answers its polls.
        /// </summary>
        public bool isOnline;

        public virtual void Dispose()
        {
        }
    }
}
