using System.Collections;
using SDKTYPELIBLib;
using DeviceDriverAccess;
using CWGenericBase;
using CodeWrights.JobManager;
using XPComponent.DDSDK1Manager.SDKDDProcessingSubs;

namespace XPComponent.DDSDK1Manager
{
    /// <summary>
    /// The component's start, created by the DTM: it creates the managers and hands them the SDK
    /// host's messages, queues the edits of menu objects and hands modules attribute observers.
    /// </summary>
    public class DDSDK1Manager : ISDKInteractionMessageReceiver
    {
        private DtmImportExportManagerBase _ImportExportManager;
        private TriggerUDLManager _TriggerUDLManager;
        private DDObjectStateHashtable _DDObjectStates;
        private SDKAttrObserver _AttrObserver;
        private ArrayList _ObserverProxies;

        public DDSDK1Manager(CWDeviceDTM deviceDtm, IDeviceDriver deviceDriver, bool isHart)
        {
            if (isHart)
            {
                _ImportExportManager = new DtmImportExportManagerHart(deviceDtm);
            }
            else
            {
                _ImportExportManager = new DtmImportExportManagerFf(deviceDtm);
            }
            _ImportExportManager.DeviceDriver = deviceDriver;
            _TriggerUDLManager = new TriggerUDLManager(deviceDtm);

            clsJobManager jobManager = new clsJobManager();
            _DDObjectStates = new DDObjectStateHashtable();
            _DDObjectStates.Initialize(jobManager, deviceDtm.Tracer);
            // the state that stands for method execution
            _DDObjectStates.Initialize2(new DDObjectState(jobManager, deviceDtm.Tracer, null, "Method"));

            _AttrObserver = new SDKAttrObserver();
            _ObserverProxies = new ArrayList();
        }

        /// <summary>
        /// Hands the message to each manager until one takes it; true when one did.
        /// </summary>
        public bool ReceiveMessage(ISDKInteractionMessage message)
        {
            return _ImportExportManager.ReceiveMessage(message) || _TriggerUDLManager.ReceiveMessage(message);
        }

        /// <summary>
        /// Queues entering the menu object; asyncStatus completes when the job has run.
        /// </summary>
        public void EnterMenuObject(ISDKDDObjectID menuId, ISDKDDObjectID paramId, ISDKAsyncStatus asyncStatus)
        {
            DDObjectState state = _DDObjectStates[menuId, paramId];
            state.AsyncJobQueue.Enqueue(new SDKJobProcessEnterMenuObject(state, menuId, paramId, state.AsyncJobQueue.Signal(asyncStatus)));
        }

        /// <summary>
        /// Queues exiting the menu object; asyncStatus completes when the job has run.
        /// </summary>
        public void ExitMenuObject(ISDKDDObjectID menuId, ISDKDDObjectID paramId, ISDKAsyncStatus asyncStatus)
        {
            DDObjectState state = _DDObjectStates[menuId, paramId];
            state.AsyncJobQueue.Enqueue(new SDKJobProcessExitMenuObject(state, menuId, paramId, state.AsyncJobQueue.Signal(asyncStatus)));
        }

        /// <summary>
        /// Gives a module a new proxy over the observer of the device's attribute entries.
        /// </summary>
        public SDKAttributeObserverProxy4Modules CreateObserverProxy()
        {
            SDKAttributeObserverProxy4Modules proxy = new SDKAttributeObserverProxy4Modules(_AttrObserver);
            _ObserverProxies.Add(proxy);
            return proxy;
        }

        /// <summary>
        /// Releases all references that the managers have, and disables and detaches every
        /// callback that a module attached through a proxy.
        /// </summary>
        public void Release()
        {
            _ImportExportManager.Release();
            _TriggerUDLManager.Release();
            foreach (SDKAttributeObserverProxy4Modules proxy in _ObserverProxies)
            {
                proxy.ReleaseAll();
            }
        }
    }
}
