/*
 * Keeps per-object flags (entered, modified, action active) in one byte, together with a
 * modification counter and an AsyncJobQueue for each object, and derives from the flags whether a
 * pre-action or a post-action is needed. DDObjectStateHashtable maps a menu ID, or a menu and
 * element ID pair, to such a state and creates the state on first lookup. Initialize and
 * Initialize2 must run before lookups, because new states are built from the job manager, tracer
 * and method-level state they store.
 */
using System;
using System.Collections;
using SDKTYPELIBLib;
using CodeWrights.Tracer;
using CodeWrights.JobManager;

namespace XPComponent.DDSDK1Manager.SDKDDProcessingSubs
{
    class DDObjectState
    {
        /// <summary>
        /// Bit flags combined in _state; each boolean property reads or writes one bit.
        /// </summary>
        [Flags]
        private enum eDDObjectState: byte
        {
            Entered      = 0x01,
            Modified     = 0x02,
            ActionActive = 0x04
        }

        private readonly string _myHashKey;
        public readonly AsyncJobQueue AsyncJobQueue;
        private int _numModifications;
        private eDDObjectState _state = 0;


        /// <summary>
        /// A null methodStatus makes the queue sample this object's own counter; otherwise it
        /// samples the given state's counter.
        /// </summary>
        public DDObjectState(clsJobManager jobManager, CWTracer tracer, DDObjectState methodStatus, string hashKey)
        {
            _numModifications = 0;
            if (methodStatus == null)
                methodStatus = this;
            AsyncJobQueue = new AsyncJobQueue(jobManager, tracer, methodStatus);
            _myHashKey = hashKey;
        }

        public bool Entered
        {
            get
            {
                return getBoolBit(eDDObjectState.Entered);
            }
            set
            {
                setBoolBit(eDDObjectState.Entered, value);
            }
        }

        public bool PreActionExists
        {
            get
            {
                return true;
            }
        }

        public bool Modified
        {
            get
            {
                return getBoolBit(eDDObjectState.Modified);
            }
            set
            {
                setBoolBit(eDDObjectState.Modified, value);
                // The counter rises on every write of true, even when the bit is already set, so
                // two true writes give 2.
                if (value)
                    _numModifications++;
            }
        }

        public bool ActionActive
        {
            get
            {
                return getBoolBit(eDDObjectState.ActionActive);
            }
            set
            {
                setBoolBit(eDDObjectState.ActionActive, value);
            }
        }

        public bool PostActionRequired
        {
            get
            {
                // PreActionExists is always true, so this reduces to Entered and not ActionActive.
                return Entered && !ActionActive &&
                    (Modified || PreActionExists);
            }
        }

        public bool PreActionRequired
        {
            get
            {
                return !Entered && !ActionActive;
            }
        }

        public int NumModifications
        {
            get
            {
                return _numModifications;
            }
        }

        private void Reset()
        {
            _state = 0;
        }

        private bool getBoolBit(eDDObjectState bit)
        {
            return (_state & bit) == bit;
        }

        private void setBoolBit(eDDObjectState bit, bool setValue)
        {
            // The read-modify-write of the shared byte is locked, so concurrent setters of
            // different bits do not lose each other's changes.
            lock (this)
            {
                if (setValue)
                    _state |= bit;
                else
                    _state &= ~bit;
            }
        }

        public override string ToString()
        {
            // E.g. an entered state with no other flags gives {Entered, notModified,
            // noActionActive -> noPreActionRequired, PostActionRequired}.
            return "{" +
                (Entered ? "Entered" : "notEntered") + ", " +
                (Modified ? "Modified" : "notModified") + ", " +
                (ActionActive ? "ActionActive" : "noActionActive") + " -> " +
                (PreActionRequired ? "PreActionRequired" : "noPreActionRequired") + ", " +
                (PostActionRequired ? "PostActionRequired" : "noPostActionRequired") + "}";
        }
    }

    class DDObjectStateHashtable: IEnumerable
    {
        private readonly Hashtable _hash;
        private CWTracer  _tracer;
        private clsJobManager _jobManager;
        private DDObjectState _methodStatus;

        public DDObjectStateHashtable()
        {
            _hash = new Hashtable();
        }
        public void Initialize(clsJobManager jobManager, CWTracer tracer)
        {
            _tracer = tracer;
            _jobManager = jobManager;
        }
        public void Initialize2(DDObjectState methodStatus)
        {
            _methodStatus = methodStatus;
        }
        public void Add(ISDKDDObjectID MenuId, ISDKDDObjectID ElementId, DDObjectState value)
        {
            string key = createKey(MenuId, ElementId);
            lock (_hash)
            {
                // Hashtable.Add throws on an existing key, while the indexer setter replaces the
                // entry.
                _hash.Add(key, value);
            }
        }

        public DDObjectState this[ISDKDDObjectID MenuId, ISDKDDObjectID ElementId]
        {
            get
            {
                string key = createKey(MenuId, ElementId);
                return this[key];
            }
            set
            {
                string key = createKey(MenuId, ElementId);
                this[key] = value;
            }
        }

        public DDObjectState this[ISDKDDObjectID MenuId]
        {
            get
            {
                string key = createKey(MenuId);
                return this[key];
            }
            set
            {
                string key = createKey(MenuId);
                this[key] = value;
            }
        }

        private string createKey(ISDKDDObjectID MenuId, ISDKDDObjectID ElementId)
        {
            // Menu ID 7 with element ID 3 gives "M:7__E:3__S:" followed by the menu's access mode;
            // the element's access mode is not part of the key.
            return "M:" + MenuId.ID + "__E:" + ElementId.ID + "__S:" + MenuId.AccessMode;
        }
        private string createKey(ISDKDDObjectID MenuId)
        {
            return "M:" + MenuId.ID + "__S:" + MenuId.AccessMode;
        }

        private DDObjectState this[string key]
        {
            get
            {
                DDObjectState result;
                lock (_hash)
                {
                    // A missing key gets a new state stored under the same lock, so the getter
                    // never returns null and concurrent callers receive the same instance.
                    result = (DDObjectState)_hash[key];
                    if (result == null)
                    {
                        result = new DDObjectState(_jobManager, _tracer, _methodStatus, key);
                        _hash[key] = result;
                    }
                }
                return result;
            }
            set
            {
                lock (_hash)
                {
                    _hash[key] = value;
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            // Yields the underlying table's DictionaryEntry items, not DDObjectState values
            // directly.
            return _hash.GetEnumerator();
        }
    }
}
