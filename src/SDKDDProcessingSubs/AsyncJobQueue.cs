/*
 * Runs asynchronous jobs one at a time through the job manager, with a second, lower-priority
 * queue that is drawn on only when the main queue is empty. A job starts at once when nothing is
 * active and nothing waits; otherwise it waits until the active job finishes. Signal wraps a job's
 * status in an AsyncStatusWrapper, and the first final status set on that wrapper calls NextJob,
 * which picks the next job and starts it. Both queues and the active-job field are guarded by the
 * main queue's SyncRoot. An exit-menu job directly followed by an enter-menu job for the same
 * object is completed without running either.
 */
using System.Collections;
using SDKTYPELIBLib;
using CodeWrights.Tracer;
using CodeWrights.JobManager;

namespace XPComponent.DDSDK1Manager.SDKDDProcessingSubs
{
    class AsyncJobQueue
    {
        private readonly CWTracer _Tracer;
        private readonly Queue _asyncJobQueue;
        /// <summary>
        /// Low-priority queue, created on the first EnqueuePrio2 call, so Count and
        /// GetJobListSummary check it for null.
        /// </summary>
        private Queue _asyncJobQueuePrio2;
        private readonly clsJobManager _JobManager;
        private int _numEnqueues;
        private int _numSignals;
        /// <summary>
        /// Job currently handed to the job manager; null means idle, and only then can Enqueue
        /// start a job at once.
        /// </summary>
        private clsAsyncJob _activeJob;
        /// <summary>
        /// Snapshot of _MethodStatus.NumModifications, taken each time a job is started in Enqueue
        /// or NextJob.
        /// </summary>
        private int _MethodChangeCounterAtJobStart;
        private readonly DDObjectState _MethodStatus;

        public AsyncJobQueue(clsJobManager jobManager, CWTracer tracer, DDObjectState methodStatus)
        {
            _Tracer = tracer;
            _asyncJobQueue = new Queue();
            _JobManager = jobManager;
            _numEnqueues = 0;
            _numSignals = 0;
            _activeJob = null;
            _MethodChangeCounterAtJobStart = 0;
            _MethodStatus = methodStatus;
        }

        /// <summary>
        /// Starting only when the main queue is also empty keeps a new job from overtaking jobs
        /// that are already waiting.
        /// </summary>
        public void Enqueue(clsAsyncJob job)
        {
            lock (_asyncJobQueue.SyncRoot)
            {
                _Tracer.Trace(TRACE_MODULE.USER_MODULE_01, TRACE_LEVEL.CONTENT, "Enqueue: " + job);
                _numEnqueues++;
                if (_activeJob == null && _asyncJobQueue.Count == 0)
                {
                    _activeJob = job;
                    _MethodChangeCounterAtJobStart = _MethodStatus.NumModifications;
                    _JobManager.QueueJob(_activeJob);
                    return;
                }
                _asyncJobQueue.Enqueue(job);
            }
        }

        public void EnqueuePrio2(clsAsyncJob job)
        {
            lock (_asyncJobQueue.SyncRoot)
            {
                _Tracer.Trace(TRACE_MODULE.USER_MODULE_01, TRACE_LEVEL.CONTENT, "Enqueue-Prio2: " + job);
                if (_asyncJobQueuePrio2 == null) _asyncJobQueuePrio2 = new Queue();
                // Only when everything is idle is the job passed to Enqueue to start now; lock is
                // reentrant on the same thread, so the nested lock in Enqueue does not block.
                if (_activeJob == null && _asyncJobQueue.Count == 0 && _asyncJobQueuePrio2.Count == 0)
                {
                    Enqueue(job);
                    return;
                }
                _asyncJobQueuePrio2.Enqueue(job);
            }
        }

        /// <summary>
        /// The queue advances only when the returned wrapper, not asyncStatus itself, is given a
        /// final status, because the wrapper is what calls NextJob.
        /// </summary>
        public ISDKAsyncStatus Signal(ISDKAsyncStatus asyncStatus)
        {
            _numSignals++;
            return new AsyncStatusWrapper(asyncStatus, NextJob);
        }

        /// <summary>
        /// Waiting jobs in both queues plus the active one; e.g. two waiting, one low-priority and
        /// an active job give 4.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_asyncJobQueue.SyncRoot)
                {
                    int result = _asyncJobQueue.Count;
                    if (_asyncJobQueuePrio2 != null)
                        result += _asyncJobQueuePrio2.Count;
                    if (_activeJob != null)
                        result++;
                    return result;
                }
            }
        }

        /// <summary>
        /// The active job comes first, then the main queue in FIFO order, then the low-priority
        /// queue; ToArray lets each queue be walked without dequeuing.
        /// </summary>
        public ArrayList GetJobListSummary()
        {
            ArrayList result = new ArrayList();
            lock (_asyncJobQueue.SyncRoot)
            {
                if (_activeJob != null) result.Add("active job: " + _activeJob.ToString());
                foreach (object o in _asyncJobQueue.ToArray())
                    result.Add("queued    : " + o.ToString());
                if (_asyncJobQueuePrio2 != null)
                    foreach (object o in _asyncJobQueuePrio2.ToArray())
                        result.Add("queued low: " + o.ToString());
            }
            return result;
        }

        /// <summary>
        /// Takes the next main-queue job, falls back to the low-priority queue, and starts it; if
        /// both are empty _activeJob stays null, so the next Enqueue starts at once.
        /// </summary>
        private void NextJob()
        {
            lock (_asyncJobQueue.SyncRoot)
            {
                _activeJob = Dequeue();
                if (_activeJob == null)
                {
                    if (_asyncJobQueuePrio2 != null && _asyncJobQueuePrio2.Count > 0)
                        _activeJob = _asyncJobQueuePrio2.Dequeue() as clsAsyncJob;
                }
                if (_activeJob != null)
                {
                    _MethodChangeCounterAtJobStart = _MethodStatus.NumModifications;
                    _JobManager.QueueJob(_activeJob);
                }
            }
        }

        private clsAsyncJob Dequeue()
        {
            clsAsyncJob job = null;
            lock (_asyncJobQueue.SyncRoot)
            {
                if (_asyncJobQueue.Count > 0)
                {
                    job = _asyncJobQueue.Dequeue() as clsAsyncJob;

                    if (_asyncJobQueue.Count > 0)
                    {
                        SDKJobProcessExitMenuObject exitJob = job as SDKJobProcessExitMenuObject;
                        SDKJobProcessEnterMenuObject enterJob = _asyncJobQueue.Peek() as SDKJobProcessEnterMenuObject;
                        // A pair matches when the menu object ID, the parameter object ID and the
                        // parameter access mode all agree; neither job of the pair is then run.
                        if (exitJob != null && enterJob != null &&
                            exitJob.MenuObjectID.ID == enterJob.MenuObjectID.ID &&
                            exitJob.ParamObjectID.ID == enterJob.ParamObjectID.ID &&
                            exitJob.ParamObjectID.AccessMode == enterJob.ParamObjectID.AccessMode)
                        {
                            _Tracer.Trace(TRACE_MODULE.USER_MODULE_01, TRACE_LEVEL.CONTENT, "discard exit-enter sequence of same object: " + exitJob.ToString());
                            // Both statuses are completed on the wrapped status rather than
                            // through the wrapper, so the wrapper's handler does not fire and
                            // NextJob is not re-entered from inside Dequeue.
                            AsyncStatusWrapper wrappedExitStatus = exitJob.AsyncStatus as AsyncStatusWrapper;
                            if (wrappedExitStatus.WrappedStatus != null)
                                wrappedExitStatus.WrappedStatus.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
                            AsyncStatusWrapper wrappedEnterStatus = enterJob.AsyncStatus as AsyncStatusWrapper;
                            if (wrappedEnterStatus.WrappedStatus != null)
                                wrappedEnterStatus.WrappedStatus.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
                            _asyncJobQueue.Dequeue(); // remove the enter
                            // Recursion repeats the check on the job after the pair; e.g.
                            // [Exit(A), Enter(A), Exit(B)] drops the first two and returns
                            // Exit(B), and an Enter(B) behind it would drop that pair too and give
                            // null.
                            job = Dequeue();  // search the next job
                        }
                    }
                }
            }
            return job;
        }

    }


    /// <summary>
    /// Forwards every status member to a wrapped status and tolerates a null one: reads give null,
    /// or SDKASYNC_ERROR for Status, and writes are ignored.
    /// </summary>
    class AsyncStatusWrapper: ISDKAsyncStatus
    {
        private readonly ISDKAsyncStatus _wrappedAsyncStatus;
        public delegate void JobSignal();
        private readonly JobSignal _finishHandler;
        /// <summary>
        /// Never reset, so the finish handler runs at most once per wrapper.
        /// </summary>
        private bool _finalStateReached;

        internal AsyncStatusWrapper(ISDKAsyncStatus asyncStatusToWrap, JobSignal finishHandler)
        {
            _wrappedAsyncStatus = asyncStatusToWrap;
            _finishHandler = finishHandler;
            _finalStateReached = false;
        }

        /// <summary>
        /// The members are implemented explicitly, so this exposes them through the interface type
        /// without a cast.
        /// </summary>
        internal ISDKAsyncStatus ISDKAsyncStatus
        {
            get
            { 
                return this;
            }
        }

        internal ISDKAsyncStatus WrappedStatus
        {
            get
            {
                return _wrappedAsyncStatus;
            }
        }

        object ISDKAsyncStatus.WorkerData
        {
            get
            {
                object retval = null;
                if (_wrappedAsyncStatus != null)
                    retval = _wrappedAsyncStatus.WorkerData;
                return retval;
            }
            set
            {
                if (_wrappedAsyncStatus != null)
                    _wrappedAsyncStatus.WorkerData = value;
            }
        }

        object ISDKAsyncStatus.Result
        {
            get
            {
                object retval = null;
                if (_wrappedAsyncStatus != null)
                    retval = _wrappedAsyncStatus.Result;
                return retval;
            }
            set
            {
                if (_wrappedAsyncStatus != null)
                    _wrappedAsyncStatus.Result = value;
            }
        }

        object ISDKAsyncStatus.OwnerData
        {
            get
            {
                object retval = null;
                if (_wrappedAsyncStatus != null)
                    retval = _wrappedAsyncStatus.OwnerData;
                return retval;
            }
            set
            {
                if (_wrappedAsyncStatus != null)
                    _wrappedAsyncStatus.OwnerData = value;
            }
        }

        string ISDKAsyncStatus.ErrorInformation
        {
            get
            {
                string retval = null;
                if (_wrappedAsyncStatus != null)
                    retval = _wrappedAsyncStatus.ErrorInformation;
                return retval;
            }
            set
            {
                if (_wrappedAsyncStatus != null)
                    _wrappedAsyncStatus.ErrorInformation = value;
            }
        }

        enumSDKAsyncStatus ISDKAsyncStatus.Status
        {
            get
            {
                enumSDKAsyncStatus retval = enumSDKAsyncStatus.SDKASYNC_ERROR;
                if (_wrappedAsyncStatus != null)
                    retval = _wrappedAsyncStatus.Status;
                return retval;
            }
            set
            {
                // The value is forwarded before the handler runs, so the wrapped status is already
                // final when the next job starts.
                if (_wrappedAsyncStatus != null)
                    _wrappedAsyncStatus.Status = value;

                // These five values count as final; any other value is only forwarded and does not
                // advance the queue.
                if(value == enumSDKAsyncStatus.SDKASYNC_COMPLETE ||
                    value == enumSDKAsyncStatus.SDKASYNC_NOT_INITIATED ||
                    value == enumSDKAsyncStatus.SDKASYNC_ERROR ||
                    value == enumSDKAsyncStatus.SDKASYNC_IDLE ||
                    value == enumSDKAsyncStatus.SDKASYNC_CANCELED)
                {
                    // Guards against a second final status, which would otherwise start an extra
                    // job while another is still active. Checked and set under a lock, so only one
                    // of two threads setting a final status calls the handler.
                    bool firstFinalState;
                    lock (this)
                    {
                        firstFinalState = !_finalStateReached;
                        _finalStateReached = true;
                    }
                    // The handler is called outside the lock on this wrapper, so NextJob takes the
                    // queue lock without holding this one.
                    if(firstFinalState)
                    {
                        _finishHandler();
                    }
                }
            }
        }
    }
}
