// Stand-in for the tracer, job manager and communication libraries (CodeWrights.*) and the base
// definitions (ZenbeFen.BaseDefinitions), which can't be had here. They hold only the members that
// the component calls, written from those callers.
namespace ZenbeFen.BaseDefinitions
{
    /// <summary>
    /// The data sets of a device driver.
    /// </summary>
    public enum DATASET
    {
        DATASET_OFFLINE
    }
}

namespace CodeWrights.Tracer
{
    public enum TRACE_MODULE
    {
        USER_MODULE_01
    }

    public enum TRACE_LEVEL
    {
        CONTENT
    }

    /// <summary>
    /// Writes trace lines to System.Diagnostics.Trace.
    /// </summary>
    public class CWTracer
    {
        public void Trace(TRACE_MODULE module, TRACE_LEVEL level, string text)
        {
            System.Diagnostics.Trace.WriteLine(module + " " + level + ": " + text);
        }
    }
}

namespace CodeWrights.JobManager
{
    /// <summary>
    /// A job that the job manager runs.
    /// </summary>
    public abstract class clsAsyncJob
    {
        public abstract void Execute();
    }

    /// <summary>
    /// Runs each job it is handed at once, on the caller's thread.
    /// </summary>
    public class clsJobManager
    {
        public void QueueJob(clsAsyncJob job)
        {
            job.Execute();
        }
    }
}

namespace CodeWrights.Communication
{
    /// <summary>
    /// States of a communication call's context.
    /// </summary>
    public enum enumStatus
    {
        enNew,
        enBusy,
        enFinish,
        enError,
        enInvalid,
        enTimeOut,
        enBlockedByErrorWatchDog,
        enAborted
    }

    /// <summary>
    /// The context of a communication call: it records the state that the communication side
    /// gives it through ChangeStatus.
    /// </summary>
    public class BaseStatusContextInfo
    {
        private enumStatus _State = enumStatus.enNew;

        public BaseStatusContextInfo(string name, string description, uint retries)
        {
        }

        /// <summary>
        /// Called by the communication side when the call's state changes.
        /// </summary>
        public void ChangeStatus(enumStatus newStatus)
        {
            OnStatusChange(newStatus);
        }

        protected virtual void OnStatusChange(enumStatus newStatus)
        {
            _State = newStatus;
        }

        public virtual enumStatus GetCurrentState()
        {
            return _State;
        }
    }
}
