/*
 * Checks the trigger upload, download and cancel messages that DDSDK1Manager handles, with
 * CWDeviceDTM as the device side. A request stays NOT_INITIATED until the test calls
 * FinishTransfer, so a cancel or a competing request can be sent while a transfer runs. Results,
 * device error texts and rejections are all read from the status that Send returns.
 */
using System;
using SDKTYPELIBLib;
using DeviceDriverAccess;
using CWGenericBase;
using Xunit;

namespace XPComponent.DDSDK1Manager.Tests
{
    public class TriggerUDLTests
    {
        private const string Download = CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERDOWNLOADMESSAGE;
        private const string Upload = CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERUPLOADMESSAGE;
        private const string Cancel = CWBaseDTM.TriggerUDLMessageNames.DTMCANCELTRIGGERUDLMESSAGE;

        /// <summary>
        /// Kept as a field so the tests can end the running transfer with FinishTransfer.
        /// </summary>
        private readonly CWDeviceDTM _DeviceDtm = new CWDeviceDTM();
        private readonly DDSDK1Manager _Manager;

        public TriggerUDLTests()
        {
            _Manager = new DDSDK1Manager(_DeviceDtm, new DeviceDriver("<Persistency/>"), false);
        }

        private SDKAsyncStatus Send(string name, string sender)
        {
            // Messages go to TriggerUDLManager's target and carry no owner data.
            return ImportExportTests.Send(_Manager, TriggerUDLManager.Name, name, sender, null);
        }

        [Fact]
        public void DownloadCompletesWithItsInvokeIdAndTheSenderMayTriggerAgain()
        {
            SDKAsyncStatus download = Send(Download, "Module");
            // Nothing finishes until the device side reports back.
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_NOT_INITIATED, download.Status);

            _DeviceDtm.FinishTransfer(true, null);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, download.Status);
            Guid invokeId;
            // A successful download's Result is an invoke id in GUID string form.
            Assert.True(Guid.TryParse((string)download.Result, out invokeId));

            // Once the first transfer has finished, the same sender can trigger again and gets a
            // new invoke id.
            SDKAsyncStatus again = Send(Download, "Module");
            _DeviceDtm.FinishTransfer(true, null);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, again.Status);
            Assert.NotEqual(download.Result, again.Result);
        }

        [Fact]
        public void FailedUploadEndsInErrorWithTheDeviceText()
        {
            SDKAsyncStatus upload = Send(Upload, "Module");
            _DeviceDtm.FinishTransfer(false, "device busy");

            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, upload.Status);
            // The device's failure text is passed through unchanged as ErrorInformation.
            Assert.Equal("device busy", upload.ErrorInformation);
        }

        [Fact]
        public void CancelOfARunningUploadCancelsIt()
        {
            SDKAsyncStatus upload = Send(Upload, "Module");
            // A cancel from the sender of the running upload cancels it and itself completes; a
            // second cancel, with nothing running, ends in error.
            SDKAsyncStatus cancel = Send(Cancel, "Module");

            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_CANCELED, upload.Status);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, cancel.Status);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, Send(Cancel, "Module").Status);
        }

        [Fact]
        public void RefusedRequestsAndUnknownMessagesEndInError()
        {
            SDKAsyncStatus upload = Send(Upload, "Module");
            // While the upload from "Module" runs, a request from another sender is rejected at
            // once, and so is its cancel, and the upload is left as it was.
            SDKAsyncStatus refused = Send(Download, "Other");
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, refused.Status);
            Assert.Equal("[Trigger-UDL-Download-Rejected]", refused.ErrorInformation);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, Send(Cancel, "Other").Status);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_NOT_INITIATED, upload.Status);

            SDKAsyncStatus unknown = Send("DtmOtherMessage", "Module");
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, unknown.Status);
            // The error for an unknown name lists the accepted message names, the download message
            // among them.
            Assert.Contains(Download, unknown.ErrorInformation);
        }
    }
}
