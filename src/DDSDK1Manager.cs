using SDKTYPELIBLib;
using DeviceDriverAccess;
using CWGenericBase;

namespace XPComponent.DDSDK1Manager
{
    /// <summary>
    /// The component's start, created by the DTM: it creates the managers and hands them the SDK
    /// host's messages.
    /// </summary>
    public class DDSDK1Manager : ISDKInteractionMessageReceiver
    {
        private DtmImportExportManagerBase _ImportExportManager;
        private TriggerUDLManager _TriggerUDLManager;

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
        }

        /// <summary>
        /// Hands the message to each manager until one takes it; true when one did.
        /// </summary>
        public bool ReceiveMessage(ISDKInteractionMessage message)
        {
            return _ImportExportManager.ReceiveMessage(message) || _TriggerUDLManager.ReceiveMessage(message);
        }

        /// <summary>
        /// Releases all references that the managers have.
        /// </summary>
        public void Release()
        {
            _ImportExportManager.Release();
            _TriggerUDLManager.Release();
        }
    }
}
