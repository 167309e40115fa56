// Stand-in for the generic DTM base library (CWGenericBase), which can't be had here.
// It holds only the members that the component calls, written from those callers. CWDeviceDTM
// stands for the device as well: it runs one upload or download at a time until FinishTransfer,
// the device's answer, or a cancel ends it.
using CodeWrights.Tracer;
using DeviceDriverAccess;
using ZenbeFen.BaseDefinitions;

namespace CWGenericBase
{
    /// <summary>
    /// The DTM's base: localized texts and the tracer.
    /// </summary>
    public class CWBaseDTM
    {
        /// <summary>
        /// Names of the messages that trigger or cancel an upload or download.
        /// </summary>
        public class TriggerUDLMessageNames
        {
            public const string DTMTRIGGERDOWNLOADMESSAGE = "DtmTriggerDownloadMessage";
            public const string DTMTRIGGERUPLOADMESSAGE = "DtmTriggerUploadMessage";
            public const string DTMCANCELTRIGGERUDLMESSAGE = "DtmCancelTriggerUDLMessage";
        }

        private readonly CWTracer _Tracer = new CWTracer();

        public CWTracer Tracer
        {
            get
            {
                return _Tracer;
            }
        }

        /// <summary>
        /// Gives the localized text of a key. With no dictionary here it is the key itself.
        /// </summary>
        public string Dict(string key)
        {
            return key;
        }
    }

    /// <summary>
    /// Told the outcome of a triggered upload or download.
    /// </summary>
    public interface ITriggerUpDownloadHandler
    {
        void OnUploadFinished(string invokeId, bool result);
        void OnDownloadFinished(string invokeId, bool result);
        void OnUpDownloadCanceled(string invokeId);
        string ErrorInformation { get; set; }
    }

    /// <summary>
    /// A device DTM whose device takes one upload or download at a time.
    /// </summary>
    public class CWDeviceDTM : CWBaseDTM
    {
        private string _RunningInvokeId;
        private bool _RunningIsDownload;
        private ITriggerUpDownloadHandler _RunningHandler;

        /// <summary>
        /// Starts a download; false while another transfer runs.
        /// </summary>
        public bool DownloadRequestInternal(string invokeId, string parameter, ITriggerUpDownloadHandler handler)
        {
            return Start(invokeId, true, handler);
        }

        /// <summary>
        /// Starts an upload; false while another transfer runs.
        /// </summary>
        public bool UploadRequestInternal(string invokeId, string parameter, ITriggerUpDownloadHandler handler)
        {
            return Start(invokeId, false, handler);
        }

        /// <summary>
        /// Cancels the running transfer of this invoke id and tells its handler; false for any
        /// other id.
        /// </summary>
        public bool CancelAction(string invokeId)
        {
            if (_RunningHandler == null || _RunningInvokeId != invokeId)
            {
                return false;
            }
            ITriggerUpDownloadHandler handler = End();
            handler.OnUpDownloadCanceled(invokeId);
            return true;
        }

        /// <summary>
        /// The device's answer: ends the running transfer with its result. On failure the
        /// handler's ErrorInformation is first set to the device's text.
        /// </summary>
        public void FinishTransfer(bool result, string errorText)
        {
            if (_RunningHandler == null)
            {
                return;
            }
            string invokeId = _RunningInvokeId;
            bool isDownload = _RunningIsDownload;
            ITriggerUpDownloadHandler handler = End();
            if (!result)
            {
                handler.ErrorInformation = errorText;
            }
            if (isDownload)
            {
                handler.OnDownloadFinished(invokeId, result);
            }
            else
            {
                handler.OnUploadFinished(invokeId, result);
            }
        }

        private bool Start(string invokeId, bool isDownload, ITriggerUpDownloadHandler handler)
        {
            if (_RunningHandler != null)
            {
                return false;
            }
            _RunningInvokeId = invokeId;
            _RunningIsDownload = isDownload;
            _RunningHandler = handler;
            return true;
        }

        private ITriggerUpDownloadHandler End()
        {
            ITriggerUpDownloadHandler handler = _RunningHandler;
            _RunningHandler = null;
            _RunningInvokeId = null;
            return handler;
        }
    }
}

namespace CWGenericBase.Helper
{
    /// <summary>
    /// Which data set of the driver a request is for.
    /// </summary>
    public class DeviceDriverDatasetRequestInfo
    {
        public readonly DATASET Dataset;

        public DeviceDriverDatasetRequestInfo(DATASET dataset)
        {
            Dataset = dataset;
        }
    }

    /// <summary>
    /// Requests and releases a data set of the driver; here the driver keeps every data set at
    /// hand, so a request is only traced.
    /// </summary>
    public class DeviceDriverHelper
    {
        private readonly CWTracer _Tracer;
        private readonly DeviceDriverDatasetRequestInfo _RequestInfo;

        public DeviceDriverHelper(CWTracer tracer, IDeviceDriver deviceDriver, DeviceDriverDatasetRequestInfo requestInfo)
        {
            _Tracer = tracer;
            _RequestInfo = requestInfo;
        }

        public void RequestDataset(bool request)
        {
            _Tracer.Trace(TRACE_MODULE.USER_MODULE_01, TRACE_LEVEL.CONTENT, (request ? "Request dataset " : "Release dataset ") + _RequestInfo.Dataset);
        }
    }
}
