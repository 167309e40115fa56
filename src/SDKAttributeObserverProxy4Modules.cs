using System.Collections;
using SDKTYPELIBLib;
using CodeWrights.Communication;

namespace XPComponent.DDSDK1Manager
{
	/// <summary>
	/// ISDKObserver implementation is based on SDKAttrObserver objects which are entries of a FieldDevice attribute.
	/// When does modules in charge of connect attribue entries with SDKAttrObserver they need to detach the observer
	/// </summary>
	public class SDKAttributeObserverProxy4Modules : SDKTYPELIBLib.ISDKObserver
	{
		private	ISDKObserver _observer;

        /* we need to trace which callbacks was attach to this observer 
         * Note:
         * The Key and the Value are the same handle */
        private Hashtable _AttachedCallbacks;

        /* at this point we trace when some one Enable or disable this callback*/
        private Hashtable _EnabledCallbacks;

        /* Constructor
         * we needed to load an observer*/
		public SDKAttributeObserverProxy4Modules(ISDKObserver observer)
		{
			_observer = observer;
			_AttachedCallbacks = new Hashtable();
            _EnabledCallbacks = new Hashtable();
		}

		public int Attach(int hObserver, ISDKObserverCallback pSDKObserverCallback)
		{
			int retVal = 0;
			if (_observer != null)
			{
				retVal = _observer.Attach(hObserver, pSDKObserverCallback);
				/* map "retVal" to itself  in the same location within the Hash */
                _AttachedCallbacks[retVal] = retVal;
			}

			return retVal;
		}

		public void Enable(int hCallback)
		{
			if (_observer != null)
			{
				_observer.Enable(hCallback);
                /* Map (key,Value) "hCallback" to itself */
                _EnabledCallbacks[hCallback] = hCallback;
		
        	}
		}

		public void Disable(int hCallback)
		{
			if (_observer != null)
				_observer.Disable(hCallback);

            /* Remove "hCallback" from the enabled items*/
			if (_EnabledCallbacks.ContainsKey(hCallback))
			{
				_EnabledCallbacks.Remove(hCallback);
			}
		}

		public void Detach(int hCallback)
		{
			if (_observer != null)
				_observer.Detach(hCallback);

            /* remove all "hCallback" items*/
			if (_AttachedCallbacks.ContainsKey(hCallback))
			{
				_AttachedCallbacks.Remove(hCallback);
			}
		}

        /* Used by the manager in order to detach all the observer connections*/
		internal void ReleaseAll()
		{
            /*go over the enables events and disable them*/
			foreach (int hCallback in _EnabledCallbacks.Keys)
			{
				// An SDKAttrObserver is released through PerformDisable and PerformDetach instead
				// of the interface calls, so this proxy's own Disable and Detach are never
				// re-entered during the loops.
				SDKAttrObserver attrObserver = _observer as SDKAttrObserver;
				if (attrObserver != null)
				{
					attrObserver.PerformDisable(hCallback);
				}
				else
				{
					// With a null observer and recorded handles this call would throw, although no
					// handle is recorded unless the observer was non-null.
					_observer.Disable(hCallback);
				}
			}
            /*Go over the attached events and detach them*/
			foreach (int hCallback in _AttachedCallbacks.Keys)
			{
				SDKAttrObserver attrObserver = _observer as SDKAttrObserver;
				if (attrObserver != null)
				{
					attrObserver.PerformDetach(hCallback);
				}
				else
				{
					_observer.Detach(hCallback);
				}
			}
		}
	}
}
