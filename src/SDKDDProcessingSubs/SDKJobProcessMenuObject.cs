/*
 * Jobs that DDSDK1Manager queues on a DDObjectState's AsyncJobQueue to enter or exit a menu
 * object. The base class holds the menu and parameter IDs, the status to complete and the state.
 * The two subclasses only fix whether Execute sets the state's Entered flag to true or false.
 */
using SDKTYPELIBLib;
using CodeWrights.JobManager;

namespace XPComponent.DDSDK1Manager.SDKDDProcessingSubs
{
    /// <summary>
    /// A job that enters or exits one menu object: when run, it marks the object's state and
    /// completes its status.
    /// </summary>
    abstract class SDKJobProcessMenuObject : clsAsyncJob
    {
        public readonly ISDKDDObjectID MenuObjectID;
        public readonly ISDKDDObjectID ParamObjectID;
        public readonly ISDKAsyncStatus AsyncStatus;
        public readonly DDObjectState DDObjectState;
        private readonly bool _Enter;

        protected SDKJobProcessMenuObject(DDObjectState state, ISDKDDObjectID menuObjectId, ISDKDDObjectID paramObjectId, ISDKAsyncStatus asyncStatus, bool enter)
        {
            DDObjectState = state;
            MenuObjectID = menuObjectId;
            ParamObjectID = paramObjectId;
            AsyncStatus = asyncStatus;
            _Enter = enter;
        }

        public override void Execute()
        {
            // Entered is set before the status turns complete, so anyone reacting to completion
            // already sees the new flag; when several jobs share one state, the last to run
            // decides it.
            DDObjectState.Entered = _Enter;
            AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
        }

        public override string ToString()
        {
            // Both IDs must be non-null here, and S shows the parameter's access mode, not a
            // status.
            return GetType().Name + "(M:" + MenuObjectID.ID + ", P:" + ParamObjectID.ID + ", S:" + ParamObjectID.AccessMode + ")";
        }
    }

    /// <summary>
    /// Enters a menu object.
    /// </summary>
    class SDKJobProcessEnterMenuObject : SDKJobProcessMenuObject
    {
        public SDKJobProcessEnterMenuObject(DDObjectState state, ISDKDDObjectID menuObjectId, ISDKDDObjectID paramObjectId, ISDKAsyncStatus asyncStatus)
            : base(state, menuObjectId, paramObjectId, asyncStatus, true)
        {
        }
    }

    /// <summary>
    /// Exits a menu object.
    /// </summary>
    class SDKJobProcessExitMenuObject : SDKJobProcessMenuObject
    {
        public SDKJobProcessExitMenuObject(DDObjectState state, ISDKDDObjectID menuObjectId, ISDKDDObjectID paramObjectId, ISDKAsyncStatus asyncStatus)
            : base(state, menuObjectId, paramObjectId, asyncStatus, false)
        {
        }
    }
}
