/*
 * Checks the async plumbing under the manager: how SDKAsyncStatusContextInfo maps communication
 * states onto an SDK status, how AsyncJobQueue orders jobs and waits for each job's status to
 * become final, how AsyncStatusWrapper forwards and signals, and how DDObjectState derives its
 * action flags. The queue test moves the queue forward by hand. A RecordingJob only logs its name,
 * and the next job starts only when the test writes a final status into the object that Signal
 * returned.
 */
using System.Collections;
using SDKTYPELIBLib;
using CodeWrights.Communication;
using CodeWrights.JobManager;
using CodeWrights.Tracer;
using Xunit;
using XPComponent.DDSDK1Manager;
using XPComponent.DDSDK1Manager.SDKDDProcessingSubs;

namespace XPComponent.DDSDK1Manager.Tests
{
    public class StatusAndQueueTests
    {
        /// <summary>
        /// A job that only records that it ran; the test completes its status.
        /// </summary>
        private class RecordingJob : clsAsyncJob
        {
            private readonly string _Name;
            private readonly ArrayList _Ran;

            public RecordingJob(string name, ArrayList ran)
            {
                _Name = name;
                _Ran = ran;
            }

            public override void Execute()
            {
                _Ran.Add(_Name);
            }
        }

        [Fact]
        public void ContextMapsCommunicationStatesAndFinishesOnlyWithCompleteStatus()
        {
            SDKAsyncStatus status = new SDKAsyncStatus();
            SDKAsyncStatusContextInfo context = new SDKAsyncStatusContextInfo(status, 0);

            context.ChangeStatus(enumStatus.enBusy);
            Assert.Equal(enumSDKAsyncStatus.enASY_Busy, status.Status);
            context.ChangeStatus(enumStatus.enBlockedByErrorWatchDog);
            Assert.Equal(enumSDKAsyncStatus.enASY_QueueBlocked, status.Status);
            context.ChangeStatus(enumStatus.enError);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, status.Status);
            // An error changes the SDK status but leaves the context in enError, not enFinish.
            Assert.Equal(enumStatus.enError, context.GetCurrentState());

            context.SetAsyncStatus(enumSDKAsyncStatus.SDKASYNC_COMPLETE);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, status.Status);
            // Setting SDKASYNC_COMPLETE directly is what moves the context to enFinish.
            Assert.Equal(enumStatus.enFinish, context.GetCurrentState());
        }

        [Fact]
        public void QueueRunsOneJobAtATimeLowPriorityLastAndDropsExitEnterOfSameObject()
        {
            DDObjectState state = new DDObjectState(new clsJobManager(), new CWTracer(), null, "M:1");
            AsyncJobQueue queue = state.AsyncJobQueue;
            ArrayList ran = new ArrayList();
            ISDKDDObjectID menu = new SDKDDObjectID(1, 0);
            ISDKDDObjectID param = new SDKDDObjectID(2, 0);
            SDKAsyncStatus exitStatus = new SDKAsyncStatus();
            SDKAsyncStatus enterStatus = new SDKAsyncStatus();

            // Signal wraps a status for the job enqueued next and returns the object whose final
            // status lets the queue go on, so it is taken before that Enqueue.
            ISDKAsyncStatus first = queue.Signal(new SDKAsyncStatus());
            // The queue is idle, so this job runs at once, inside Enqueue.
            queue.Enqueue(new RecordingJob("first", ran));
            queue.EnqueuePrio2(new RecordingJob("low", ran));
            queue.Enqueue(new SDKJobProcessExitMenuObject(state, menu, param, queue.Signal(exitStatus)));
            queue.Enqueue(new SDKJobProcessEnterMenuObject(state, menu, param, queue.Signal(enterStatus)));
            ISDKAsyncStatus normal = queue.Signal(new SDKAsyncStatus());
            queue.Enqueue(new RecordingJob("normal", ran));
            // Five are counted while only "first" has run: the running job stays counted until its
            // status is final, and the other four wait.
            Assert.Equal(5, queue.Count);
            Assert.Equal(new object[] { "first" }, ran.ToArray());

            // Completing "first" lets the queue go on. The exit and enter of the same menu and
            // parameter are dropped as a pair, and both statuses complete without either job
            // running, so Entered stays false and "normal" runs next.
            first.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, exitStatus.Status);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, enterStatus.Status);
            Assert.False(state.Entered);
            Assert.Equal(new object[] { "first", "normal" }, ran.ToArray());

            // The low-priority job waits behind every normal job and runs once "normal" ends; an
            // error counts as a final status here too.
            normal.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            Assert.Equal(new object[] { "first", "normal", "low" }, ran.ToArray());
        }

        [Fact]
        public void WrapperForwardsAndSignalsOnceOnFirstFinalStatus()
        {
            int signals = 0;
            SDKAsyncStatus inner = new SDKAsyncStatus();
            ISDKAsyncStatus wrapper = new AsyncStatusWrapper(inner, delegate { signals++; });

            // Busy is forwarded but is not final, so there is no signal.
            wrapper.Status = enumSDKAsyncStatus.enASY_Busy;
            Assert.Equal(0, signals);
            // CANCELED is the first final status and signals once; the later ERROR is still
            // forwarded to inner but does not signal again.
            wrapper.Status = enumSDKAsyncStatus.SDKASYNC_CANCELED;
            wrapper.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            Assert.Equal(1, signals);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, inner.Status);
            // With no inner status, the status the wrapper exposes reports SDKASYNC_ERROR.
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, new AsyncStatusWrapper(null, delegate { }).ISDKAsyncStatus.Status);
        }

        [Fact]
        public void ObjectStateDerivesActionsFromFlagsAndCountsModifications()
        {
            DDObjectState state = new DDObjectState(new clsJobManager(), new CWTracer(), null, "M:1");
            // A new state has not been entered, so it needs a pre-action and no post-action.
            Assert.True(state.PreActionRequired);
            Assert.False(state.PostActionRequired);

            state.Entered = true;
            Assert.False(state.PreActionRequired);
            Assert.True(state.PostActionRequired);

            // An active action suppresses the post-action even though the object is entered.
            state.ActionActive = true;
            Assert.False(state.PostActionRequired);

            // Each set to true counts a modification, even when the flag is already true, and
            // false clears the flag but not the count: true, true, false leaves Modified false and
            // the count at 2.
            state.Modified = true;
            state.Modified = true;
            state.Modified = false;
            Assert.False(state.Modified);
            Assert.Equal(2, state.NumModifications);
        }
    }
}
