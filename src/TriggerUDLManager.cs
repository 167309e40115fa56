/*
 * Handles trigger messages addressed to this module that ask the device DTM to download, upload or
 * cancel. Each accepted request gets a new GUID as its invoke ID and an UpDownloadCallbackHandler
 * bound to the message's status. The sender module ID is recorded against that invoke ID, so a
 * later cancel from the same sender can find the request. When the request ends, the handler sets
 * the status and removes the record by invoke ID; a cancel removes the record itself once
 * CancelAction accepts.
 */
using System;
using System.Collections;
using SDKTYPELIBLib;
using CWGenericBase;
namespace XPComponent.DDSDK1Manager
{
    public class TriggerUDLManager : ISDKInteractionMessageReceiver
    {
        /// <summary>
        /// ReceiveMessage handles only messages whose TargetModuleId equals this value.
        /// </summary>
        public static readonly string Name = "DtmTriggerUDLManager";
        #region Attributes

        private CWDeviceDTM _DeviceDtm;
        /// <summary>
        /// Maps sender module ID to the invoke ID of a running download; _UploadRequests does the
        /// same for uploads.
        /// </summary>
        private Hashtable _DownloadRequests;
        private Hashtable _UploadRequests;

        internal CWDeviceDTM DeviceDtm
        {
            get
            {
                return _DeviceDtm;
            }
            set
            {
                _DeviceDtm = value;
            }
        }

        #endregion

        #region Construction
        /// <summary>
        /// DeviceDtm stays null and must be set through the property before any message arrives,
        /// because the download, upload and cancel paths all call it.
        /// </summary>
        public TriggerUDLManager()
        {
            _UploadRequests = new Hashtable();
            _DownloadRequests = new Hashtable();
        }

        public TriggerUDLManager(CWDeviceDTM DeviceDtm)
        {
            _DeviceDtm = DeviceDtm;
            _UploadRequests = new Hashtable();
            _DownloadRequests = new Hashtable();
        }

        /// <summary>
        /// Drops the DTM and forgets all recorded requests, so later finish callbacks find nothing
        /// to remove.
        /// </summary>
        public void Release()
        {
            _DeviceDtm = null;
            _UploadRequests.Clear();
            _DownloadRequests.Clear();
        }
        #endregion

        #region ISDKInteractionMessageReceiver Members

        /// <summary>
        /// Returns true for every message targeted here, including unknown names, which are
        /// answered with an error status; returns false for messages aimed at other modules.
        /// </summary>
        public bool ReceiveMessage(SDKTYPELIBLib.ISDKInteractionMessage message)
        {
            if (message.TargetModuleId == TriggerUDLManager.Name)
            {
                switch (message.Name)
                {
                    case CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERDOWNLOADMESSAGE:
                        ProcessDownloadMessage(message);
                        break;
                    case CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERUPLOADMESSAGE:
                        ProcessUploadMessage(message);
                        break;
                    case CWBaseDTM.TriggerUDLMessageNames.DTMCANCELTRIGGERUDLMESSAGE:
                        ProcessCancelUDLMessage(message);
                        break;
                    default:
                        string error = String.Format("Recieved message is none of the following expected messages: '{0}','{1}','{2}'",
                            CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERDOWNLOADMESSAGE,
                            CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERUPLOADMESSAGE,
                            CWBaseDTM.TriggerUDLMessageNames.DTMCANCELTRIGGERUDLMESSAGE);
                        // Result and ErrorInformation are set before Status, so they are in place
                        // when the final status is seen.
                        message.AsyncStatus.Result = null;
                        message.AsyncStatus.ErrorInformation = error;
                        message.AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                        break;
                }
                return true;
            }
            return false;
        }

        #endregion


        public void RemoveFinishedDownload(string invokeId)
        {
            // Scans values for the matching invoke ID; when nothing matches, nothing changes.
            foreach (string key in _DownloadRequests.Keys)
            {
                if (_DownloadRequests[key].ToString() == invokeId)
                {
                    _DownloadRequests.Remove(key);
                    // Leaving the loop right after Remove is required, because continuing to
                    // enumerate a Hashtable after changing it throws.
                    break;
                }
            }
        }

        public void RemoveFinishedUpload(string invokeId)
        {
            foreach (string key in _UploadRequests.Keys)
            {
                if (_UploadRequests[key].ToString() == invokeId)
                {
                    _UploadRequests.Remove(key);
                    break;
                }
            }
        }

        #region internal methods

        private void ProcessDownloadMessage(ISDKInteractionMessage message)
        {
            string guid = System.Guid.NewGuid().ToString();
            UpDownloadCallbackHandler callbackHandler = new UpDownloadCallbackHandler(message.AsyncStatus, guid, this);
            bool callResult = _DeviceDtm.DownloadRequestInternal(guid, string.Empty, callbackHandler);
            // A rejected request is reported as an error and not recorded, so a cancel from this
            // sender finds nothing for it.
            if (!callResult)
            {
                //set error and return
                message.AsyncStatus.ErrorInformation = _DeviceDtm.Dict("[Trigger-UDL-Download-Rejected]");
                message.AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                return;
            }
            // Recorded only after acceptance, and the status stays open until the callback handler
            // sets it. Hashtable.Add throws if this sender already has a recorded download.
            _DownloadRequests.Add(message.SenderModuleId, guid);
        }

        private void ProcessUploadMessage(ISDKInteractionMessage message)
        {
            string guid = System.Guid.NewGuid().ToString();
            UpDownloadCallbackHandler callbackHandler = new UpDownloadCallbackHandler(message.AsyncStatus, guid, this);
            bool callResult = _DeviceDtm.UploadRequestInternal(guid, string.Empty, callbackHandler);
            if (!callResult)
            {
                //set error and return
                message.AsyncStatus.ErrorInformation = _DeviceDtm.Dict("[Trigger-UDL-Upload-Rejected]");
                message.AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                return;
            }
            _UploadRequests.Add(message.SenderModuleId, guid);
        }

        private void ProcessCancelUDLMessage(ISDKInteractionMessage message)
        {
            string invokeId = "";
            bool isDown = false;
            ISDKAsyncStatus status = message.AsyncStatus;
            // Downloads are checked first, so a sender with both a download and an upload recorded
            // cancels only the download.
            if (_DownloadRequests.Contains(message.SenderModuleId))
            {
                invokeId = _DownloadRequests[message.SenderModuleId].ToString();
                isDown = true;
            }
            else if (_UploadRequests.Contains(message.SenderModuleId))
            {
                invokeId = _UploadRequests[message.SenderModuleId].ToString();
            }
            else
            {
                status.ErrorInformation = _DeviceDtm.Dict("[Trigger-UDL-NoRunning-UpDown]");
                status.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                return;
            }
            // If the DTM refuses, the record is kept, so the request can still finish or be
            // cancelled again.
            bool cancelStatus = _DeviceDtm.CancelAction(invokeId);
            if (!cancelStatus)
            {
                //set error and return
                status.ErrorInformation = _DeviceDtm.Dict("[Trigger-UDL-Cancel-Rejected]");
                status.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                return;
            }
            //remove from used up/download
            if (isDown)
            {
                _DownloadRequests.Remove(message.SenderModuleId);
            }
            else
            {
                _UploadRequests.Remove(message.SenderModuleId);
            }
            // This completes the cancel message's own status; the cancelled request's status is
            // left to its callback handler.
            status.Result = _DeviceDtm.Dict("[Trigger-UDL-Cancel-Successful]");
            status.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
        }

        #endregion
    }

    /// <summary>
    /// Passed to the device DTM with one request and bound to that request's status and invoke ID;
    /// the outcome arrives through these callbacks.
    /// </summary>
    public class UpDownloadCallbackHandler : ITriggerUpDownloadHandler
    {
        private ISDKAsyncStatus _AsyncStatus;
        private string _InvokeID;
        /// <summary>
        /// Error text that can be set through ErrorInformation; it is empty by default and is
        /// copied to the status on failure or cancel.
        /// </summary>
        private string _ErrorInfo;
        private TriggerUDLManager _UDLManager;


        #region Construction
        public UpDownloadCallbackHandler(ISDKAsyncStatus asyncStatus, string invokeId, TriggerUDLManager UDLManager)
        {
            _AsyncStatus = asyncStatus;
            _InvokeID = invokeId;
            _ErrorInfo = string.Empty;
            _UDLManager = UDLManager;
        }
        #endregion

        #region ITriggerUpDownloadHandler Members

        public void OnUploadFinished(string invokeId, bool result)
        {
            // A matching ID removes the upload record and sets Result to the invoke ID before the
            // final status; e.g. result false gives SDKASYNC_ERROR with the stored error text.
            if (_InvokeID == invokeId)
            {
                _AsyncStatus.Result = _InvokeID;
                _UDLManager.RemoveFinishedUpload(_InvokeID);
                if (result)
                {
                    _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
                    return;
                }
                _AsyncStatus.ErrorInformation = _ErrorInfo;
                _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            }
            else
            {
                // A mismatched ID fails the status, names both IDs and leaves the record in place.
                string error = string.Format(
                    "OnUploadFinished called with wrong _InvokeID. Expected: '{0}'. Got: '{1}'",
                    _InvokeID, invokeId);
                _AsyncStatus.ErrorInformation = error;
                _AsyncStatus.Result = null;
                _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            }
        }

        public void OnDownloadFinished(string invokeId, bool result)
        {
            // Same flow as OnUploadFinished, applied to the download records.
            if (_InvokeID == invokeId)
            {
                _AsyncStatus.Result = _InvokeID;
                _UDLManager.RemoveFinishedDownload(_InvokeID);
                if (result)
                {
                    _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
                    return;
                }
                _AsyncStatus.ErrorInformation = _ErrorInfo;
                _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            }
            else
            {
                string error = string.Format(
                    "OnDownloadFinished called with wrong _InvokeID. Expected: '{0}'. Got: '{1}'",
                    _InvokeID, invokeId);
                _AsyncStatus.ErrorInformation = error;
                _AsyncStatus.Result = null;
                _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            }
        }

        public void OnUpDownloadCanceled(string invokeId)
        {
            // Sets SDKASYNC_CANCELED without removing any record; ProcessCancelUDLMessage removes
            // the record after CancelAction succeeds.
            if (_InvokeID == invokeId)
            {
                _AsyncStatus.Result = _InvokeID;
                _AsyncStatus.ErrorInformation = _ErrorInfo;
                _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_CANCELED;
            }
            else
            {
                _AsyncStatus.ErrorInformation = string.Format(
                    "OnUpDownloadCanceled called with wrong _InvokeID. Expected: '{0}'. Got: '{1}'",
                    _InvokeID, invokeId);
                _AsyncStatus.Result = null;
                _AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            }
        }

        #endregion

        #region ITriggerUpDownloadHandler Member

        public string ErrorInformation
        {
            get
            {
                return _ErrorInfo;
            }
            set
            {
                _ErrorInfo = value;
            }
        }

        #endregion
    }
}
