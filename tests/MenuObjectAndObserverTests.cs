/*
 * Checks entering and leaving menu objects on DDSDK1Manager, and the observer proxies that hand
 * out and track callback handles. Proxies created by the manager lose their handles when the
 * manager is released. A proxy built on RecordingObserver shows which Disable and Detach calls
 * ReleaseAll makes.
 */
using System;
using System.Collections;
using SDKTYPELIBLib;
using DeviceDriverAccess;
using CWGenericBase;
using Xunit;

namespace XPComponent.DDSDK1Manager.Tests
{
    public class MenuObjectAndObserverTests
    {
        /// <summary>
        /// Empty, because the callbacks are only passed to Attach and never called.
        /// </summary>
        private class Callback : ISDKObserverCallback
        {
        }

        /// <summary>
        /// An observer that records the calls it gets.
        /// </summary>
        private class RecordingObserver : ISDKObserver
        {
            /// <summary>
            /// Only Disable and Detach are recorded; Enable is not, so any Disable in the list
            /// comes from the proxy.
            /// </summary>
            public readonly ArrayList Calls = new ArrayList();
            private int _LastHandle;

            public int Attach(int hObserver, ISDKObserverCallback pSDKObserverCallback)
            {
                // Handles count up from 1, so enabled, attached and detached below get 1, 2 and 3.
                return ++_LastHandle;
            }

            public void Enable(int hCallback)
            {
            }

            public void Disable(int hCallback)
            {
                Calls.Add("Disable " + hCallback);
            }

            public void Detach(int hCallback)
            {
                Calls.Add("Detach " + hCallback);
            }
        }

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own manager, and
        /// a Release in one test does not reach another.
        /// </summary>
        private readonly DDSDK1Manager _Manager = new DDSDK1Manager(new CWDeviceDTM(), new DeviceDriver("<Persistency/>"), false);

        [Fact]
        public void EnterAndExitOfAMenuObjectComplete()
        {
            ISDKDDObjectID menu = new SDKDDObjectID(10, 1);
            ISDKDDObjectID param = new SDKDDObjectID(20, 1);
            SDKAsyncStatus enter = new SDKAsyncStatus();
            SDKAsyncStatus exit = new SDKAsyncStatus();
            SDKAsyncStatus enterAgain = new SDKAsyncStatus();

            // The statuses are checked right after the calls, so enter and exit must complete
            // before they return, and entering again after an exit is accepted.
            _Manager.EnterMenuObject(menu, param, enter);
            _Manager.ExitMenuObject(menu, param, exit);
            _Manager.EnterMenuObject(menu, param, enterAgain);

            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, enter.Status);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, exit.Status);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, enterAgain.Status);
        }

        [Fact]
        public void ObserverHoldsCallbacksUntilRelease()
        {
            SDKAttributeObserverProxy4Modules proxy = _Manager.CreateObserverProxy();
            SDKAttributeObserverProxy4Modules other = _Manager.CreateObserverProxy();
            int handle = proxy.Attach(0, new Callback());
            int detached = other.Attach(0, new Callback());
            // Two proxies of the same manager still hand out distinct handles.
            Assert.NotEqual(handle, detached);
            proxy.Enable(handle);
            other.Enable(detached);
            other.Detach(detached);
            // A detached handle is forgotten: enabling it throws ArgumentException.
            Assert.Throws<ArgumentException>(() => other.Enable(detached));

            _Manager.Release();

            // Release on the manager also forgets handles still attached through its proxies.
            Assert.Throws<ArgumentException>(() => proxy.Enable(handle));
        }

        [Fact]
        public void ReleaseAllDisablesAndDetachesWhatTheProxyRecorded()
        {
            RecordingObserver observer = new RecordingObserver();
            SDKAttributeObserverProxy4Modules proxy = new SDKAttributeObserverProxy4Modules(observer);
            int enabled = proxy.Attach(0, new Callback());
            int attached = proxy.Attach(0, new Callback());
            int detached = proxy.Attach(0, new Callback());
            proxy.Enable(enabled);
            proxy.Detach(detached);
            // Clearing drops the calls made before ReleaseAll, including the Detach of the third
            // handle.
            observer.Calls.Clear();

            proxy.ReleaseAll();

            // Sorting removes any dependence on the order ReleaseAll uses. Only the enabled handle
            // is disabled, both still-attached handles are detached, and the already detached one
            // gets no second call.
            observer.Calls.Sort();
            Assert.Equal(new object[] { "Detach " + enabled, "Detach " + attached, "Disable " + enabled }, observer.Calls.ToArray());
        }
    }
}
