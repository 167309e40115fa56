using System;
using System.Collections;
using SDKTYPELIBLib;

namespace XPComponent.DDSDK1Manager
{
    /// <summary>
    /// ISDKObserver of the device's attribute entries. It holds the callbacks attached to it under
    /// handles of its own and records which of them are enabled.
    /// </summary>
    public class SDKAttrObserver : ISDKObserver
    {
        private int _LastHandle;

        /* handle -> attached callback */
        private Hashtable _Callbacks;

        /* handles of the enabled callbacks, mapped to themselves */
        private Hashtable _EnabledCallbacks;

        public SDKAttrObserver()
        {
            _LastHandle = 0;
            _Callbacks = new Hashtable();
            _EnabledCallbacks = new Hashtable();
        }

        /// <summary>
        /// Holds the callback under a new handle and returns that handle.
        /// </summary>
        public int Attach(int hObserver, ISDKObserverCallback pSDKObserverCallback)
        {
            _LastHandle++;
            _Callbacks[_LastHandle] = pSDKObserverCallback;
            return _LastHandle;
        }

        public void Enable(int hCallback)
        {
            CheckHandle(hCallback);
            _EnabledCallbacks[hCallback] = hCallback;
        }

        public void Disable(int hCallback)
        {
            CheckHandle(hCallback);
            PerformDisable(hCallback);
        }

        public void Detach(int hCallback)
        {
            CheckHandle(hCallback);
            PerformDetach(hCallback);
        }

        /// <summary>
        /// Disables the callback of the handle; an unknown handle is left alone.
        /// </summary>
        internal void PerformDisable(int hCallback)
        {
            _EnabledCallbacks.Remove(hCallback);
        }

        /// <summary>
        /// Disables and drops the callback of the handle; an unknown handle is left alone.
        /// </summary>
        internal void PerformDetach(int hCallback)
        {
            PerformDisable(hCallback);
            _Callbacks.Remove(hCallback);
        }

        private void CheckHandle(int hCallback)
        {
            if (!_Callbacks.ContainsKey(hCallback))
            {
                throw new ArgumentException("No callback is attached under the handle " + hCallback, "hCallback");
            }
        }
    }
}
