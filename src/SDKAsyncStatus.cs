using SDKTYPELIBLib;
using CodeWrights.Communication;

namespace XPComponent.DDSDK1Manager
{
	/// <summary>
	/// This implementation of the interface ISDKAsyncStatus will be supplied to
	/// the asynchronous callback functions
	/// </summary>
	public class SDKAsyncStatus : ISDKAsyncStatus
	{
		/* constructor */
		public SDKAsyncStatus()
		{
		}
	
		private object 	_objWorkerData;
		private object 	_objResult;
		private object 	_objOwnerData;
    
		private string		_strErrorInformation;
    
		private	enumSDKAsyncStatus _enStatus;

		public object WorkerData
		{
			get
			{
				return _objWorkerData;
			}
			set
			{
				_objWorkerData = value;
			}
		}

		public object Result
		{
			get
			{
				return _objResult;
			}
			set
			{
				_objResult = value;
			}
		}

		public object OwnerData
		{
			get
			{
				return _objOwnerData;
			}
			set
			{
				_objOwnerData = value;
			}
		}

		public string ErrorInformation
		{
			get
			{
				return _strErrorInformation;
			}
			set
			{
				_strErrorInformation = value;
			}
		}

		public enumSDKAsyncStatus Status
		{
			get
			{
				return _enStatus;
			}
			set
			{
				_enStatus = value;
			}
		}
	}

	/// <summary>
	/// This implementation of CodeWrights.Communication.BaseStatusContextInfo will be supplied to the ContextualCalls methods of the SDK API
	/// in order to correctly deal with the "Enqueued Asynchronous Calls...".
	/// The context is not reported as finished until the async. status object
	/// has been marked as finished.
	/// </summary>
	public class SDKAsyncStatusContextInfo : CodeWrights.Communication.BaseStatusContextInfo
	{
		private	ISDKAsyncStatus _AsyncStatus;

		public ISDKAsyncStatus AsyncStatus
		{
			get
			{
				return _AsyncStatus;
			}
		}


		/* Constructor of the async. status context */
		public SDKAsyncStatusContextInfo(ISDKAsyncStatus pAsyncStatus,uint nRetries) : base("","",nRetries)
		{
			// A null status is accepted; every later use checks for null, so the context then
			// behaves like its base.
			_AsyncStatus = pAsyncStatus;
		}


		/// <summary>
		/// Sets the wrapped async. status, when there is one.
		/// </summary>
		public void SetAsyncStatus(enumSDKAsyncStatus enNewAsyncStatus)
		{
			if (_AsyncStatus != null)
				_AsyncStatus.Status = enNewAsyncStatus;
		}

		protected override void OnStatusChange(enumStatus newStatus)
		{
			// Any state not listed only reaches the base call.
			switch (newStatus)
			{
				case enumStatus.enNew:
					// don't care..
					break;

				case enumStatus.enBusy:	/* Entering "BUSY mode" */
					if (_AsyncStatus!= null)					
							_AsyncStatus.Status = enumSDKAsyncStatus.enASY_Busy;
					break;

				// Finish is not copied to the async status here; the context counts as finished
				// only once the async status object itself is set to SDKASYNC_COMPLETE, as
				// GetCurrentState checks.
				case enumStatus.enFinish:
					//keep waiting before we update the status 
					break;

				case enumStatus.enError:	 /* Entering "ERROR mode" */
					if (_AsyncStatus!= null)					
							_AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
					break;

				case enumStatus.enInvalid:	// don't care..
					break;

				case enumStatus.enTimeOut:	// don't care..
					break;

				case enumStatus.enBlockedByErrorWatchDog:
					if (_AsyncStatus!= null)					
							_AsyncStatus.Status = enumSDKAsyncStatus.enASY_QueueBlocked;
					break;

				case enumStatus.enAborted:
					break;
			}

			// The base handler always runs after the mapping, for every state including the
			// ignored ones.
			base.OnStatusChange(newStatus);
		}

		// GetCurrentState:
		// here we cascade the information about the async. status object to the base impl.
		// so the caller will get from us the correct information about the "current state"
		public override enumStatus GetCurrentState()
		{
			// The base state is taken first and then overridden, so a finished async status
			// reports enFinish even while the queue still holds another state; any other async
			// status leaves the base state unchanged.
			enumStatus currentStatus = base.GetCurrentState ();

			if (_AsyncStatus != null && _AsyncStatus.Status == enumSDKAsyncStatus.SDKASYNC_COMPLETE)
				currentStatus = enumStatus.enFinish;
			
			return currentStatus;
		}
	}
}
