// Stand-in for the SDK host's type library (SDKTYPELIBLib), which can't be had here.
// It holds only the members that the component calls, written from those callers.
namespace SDKTYPELIBLib
{
    /// <summary>
    /// States of an asynchronous call. A new status is SDKASYNC_NOT_INITIATED.
    /// </summary>
    public enum enumSDKAsyncStatus
    {
        SDKASYNC_NOT_INITIATED,
        SDKASYNC_IDLE,
        enASY_Busy,
        enASY_QueueBlocked,
        SDKASYNC_COMPLETE,
        SDKASYNC_ERROR,
        SDKASYNC_CANCELED
    }

    /// <summary>
    /// Status and result of an asynchronous call, filled in by the callee.
    /// </summary>
    public interface ISDKAsyncStatus
    {
        object WorkerData { get; set; }
        object Result { get; set; }
        object OwnerData { get; set; }
        string ErrorInformation { get; set; }
        enumSDKAsyncStatus Status { get; set; }
    }

    /// <summary>
    /// A message that one module of the host sends to another.
    /// </summary>
    public interface ISDKInteractionMessage
    {
        string Name { get; }
        string TargetModuleId { get; }
        string SenderModuleId { get; }
        ISDKAsyncStatus AsyncStatus { get; }
    }

    /// <summary>
    /// Takes the host's messages; returns true for a message it handled.
    /// </summary>
    public interface ISDKInteractionMessageReceiver
    {
        bool ReceiveMessage(ISDKInteractionMessage message);
    }

    /// <summary>
    /// The host's side of a message: a plain holder of its parts.
    /// </summary>
    public class SDKInteractionMessage : ISDKInteractionMessage
    {
        private readonly string _Name;
        private readonly string _TargetModuleId;
        private readonly string _SenderModuleId;
        private readonly ISDKAsyncStatus _AsyncStatus;

        public SDKInteractionMessage(string name, string targetModuleId, string senderModuleId, ISDKAsyncStatus asyncStatus)
        {
            _Name = name;
            _TargetModuleId = targetModuleId;
            _SenderModuleId = senderModuleId;
            _AsyncStatus = asyncStatus;
        }

        public string Name
        {
            get
            {
                return _Name;
            }
        }

        public string TargetModuleId
        {
            get
            {
                return _TargetModuleId;
            }
        }

        public string SenderModuleId
        {
            get
            {
                return _SenderModuleId;
            }
        }

        public ISDKAsyncStatus AsyncStatus
        {
            get
            {
                return _AsyncStatus;
            }
        }
    }

    /// <summary>
    /// A callback that a module attaches to an observer; nothing calls a member of it.
    /// </summary>
    public interface ISDKObserverCallback
    {
    }

    /// <summary>
    /// An observer to which callbacks are attached, enabled, disabled and detached by handle.
    /// </summary>
    public interface ISDKObserver
    {
        int Attach(int hObserver, ISDKObserverCallback pSDKObserverCallback);
        void Enable(int hCallback);
        void Disable(int hCallback);
        void Detach(int hCallback);
    }

    /// <summary>
    /// Identifies a device-description object and the mode it is accessed in.
    /// </summary>
    public interface ISDKDDObjectID
    {
        int ID { get; }
        int AccessMode { get; }
    }

    /// <summary>
    /// The host's side of an object ID: a plain holder of its parts.
    /// </summary>
    public class SDKDDObjectID : ISDKDDObjectID
    {
        private readonly int _ID;
        private readonly int _AccessMode;

        public SDKDDObjectID(int id, int accessMode)
        {
            _ID = id;
            _AccessMode = accessMode;
        }

        public int ID
        {
            get
            {
                return _ID;
            }
        }

        public int AccessMode
        {
            get
            {
                return _AccessMode;
            }
        }
    }
}
