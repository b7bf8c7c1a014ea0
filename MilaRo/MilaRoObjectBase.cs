/*
 * Base for objects that send commands to a server through a request delegate and queue them while
 * they cannot be sent. A command goes out at once when a handler is attached. During a transaction
 * the handler is parked in myServerRequestTemp, and commands queue until CommitTransaction replays
 * them in order or RollbackTransaction discards them and reloads the object. With no handler at
 * all, commands wait in the queue until AttachServerRequestHandler drains it. A version counter is
 * bumped under a lock whenever attributes load, the name is set internally or a transaction
 * commits.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo {
    public abstract class MilaRoObjectBase : IDisposable
    {

        /// <summary>
        /// Returned by VersionNumber; only IncrementVersion changes it, under myVersionLock.
        /// </summary>
        private int myInternalVersion;

        private bool myInternalObject = false;

        private object myVersionLock = new object();

        private ServerRequestHandler myServerRequestHandler;
        internal event ServerRequestHandler myServerRequest {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                myServerRequestHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                myServerRequestHandler -= value;
            }
        }

        private ObjectRenameHandler myObjectRenameHandler;
        internal event ObjectRenameHandler myObjectRename {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                myObjectRenameHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                myObjectRenameHandler -= value;
            }
        }

        /// <summary>
        /// Requests waiting for a handler, replayed in FIFO order. Cleanup and Dispose set it to
        /// null.
        /// </summary>
        internal Queue<ServerRequestArgs> myRequestQueue;
        protected string myName;
        protected string myDescription;
        /// <summary>
        /// Holds the real handler while a transaction is open; InTransaction is true exactly when
        /// this is non-null.
        /// </summary>
        private ServerRequestHandler myServerRequestTemp;

        protected MilaRoObjectBase() {
            myServerRequestHandler = null;
            myObjectRenameHandler = null;
            myName = null;
            myRequestQueue = new Queue<ServerRequestArgs>();
        }

        /// <summary>
        /// GetInstance is virtual and called from here, so a derived override runs before the
        /// derived constructor's own body.
        /// </summary>
        protected MilaRoObjectBase(string name)
            : this() {
            myName = name;
            GetInstance(name);
        }

        protected internal ServerRequestHandler ServerRequest {
            get {
                return myServerRequestHandler;
            }
        }

        /// <summary>
        /// The base version loads nothing and only bumps the version through LoadAttributes.
        /// RollbackTransaction calls it to reload the object by name.
        /// </summary>
        protected internal virtual void GetInstance(string name) {
            LoadAttributes(null);
        }

        protected internal virtual string PluginNamespace {
            get {
                return null;
            }
        }

        public virtual bool Internal {
            get {
                return myInternalObject;
            }
            protected set {
                myInternalObject = value;
            }
        }

        public int VersionNumber {
            get {
                return myInternalVersion;
            }
        }

        public virtual string Name {
            get {
                return myName;
            }
            // Renaming this way is allowed only while detached. SetName has no such check and also
            // bumps the version.
            set {
                if (IsAttached) {
                    throw new NotSupportedException();
                }
                myName = value;
            }
        }

        internal void SetName(string newName) {
            myName = newName;
            IncrementVersion();
        }

        /// <summary>
        /// An open transaction counts as attached, so neither the Name setter nor
        /// AttachServerRequestHandler accepts changes mid-transaction.
        /// </summary>
        public bool IsAttached {
            get {
                return myServerRequestHandler != null || myServerRequestTemp != null;
            }
        }

        public bool InTransaction {
            get {
                return myServerRequestTemp != null;
            }
        }

        public bool HasPendingChanges {
            get {
                return myRequestQueue != null && myRequestQueue.Count > 0;
            }
        }

        protected virtual void LoadAttributes(XmlElement element) {
            IncrementVersion();
        }

        /// <summary>
        /// The response is read right after dispatch. When the request was only queued, no handler
        /// has run by the time it is returned.
        /// </summary>
        protected ResponseMessage SendServerRequest(string command) {
            ServerRequestArgs handlerArgs = new ServerRequestArgs(PluginNamespace, command);
            DispatchOrQueueServerRequest(handlerArgs, false);
            return handlerArgs.Response;
        }

        protected void SendServerRequest(string command, ServerResponseHandler handler) {
            SendServerRequest(command, handler, false);
        }
        
        /// <summary>
        /// With waitForCommit true, a request made during a transaction has its response dispatched
        /// only when CommitTransaction replays it, not when it is queued.
        /// </summary>
        protected void SendServerRequest(string command, ServerResponseHandler handler, bool waitForCommit) {
            ServerRequestArgs handlerArgs = new ServerRequestArgs(PluginNamespace, command);
            if (handler != null) {
                handlerArgs.Handler += handler;
            }
            DispatchOrQueueServerRequest(handlerArgs, waitForCommit);
        }

        /// <summary>
        /// Wraps a value in double quotes as one argument of a command, with a backslash or quote
        /// inside it escaped by a backslash.
        /// </summary>
        protected static string QuoteArgument(string value) {
            // For example, a"b becomes "a\"b", and null becomes an empty pair of quotes.
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        protected void SendObjectRename(string oldName, string newName, MilaRoObjectBase instance) {
            ObjectRenameArgs args = new ObjectRenameArgs(oldName, newName, instance);
            // Raised with no null check, so a rename handler must be attached before this is
            // called.
            myObjectRenameHandler(this, args);
        }

        /// <summary>
        /// There are three cases. When attached, the request is sent and dispatched at once. In a
        /// transaction, it is queued and dispatched now unless waitForCommit is set. When fully
        /// detached, it is only queued, or dropped once Cleanup has nulled the queue.
        /// </summary>
        private void DispatchOrQueueServerRequest(ServerRequestArgs request, bool waitForCommit) {
            if (myServerRequestHandler != null) {
                myServerRequestHandler(this, request);
                request.DispatchResponse();
            } else if (myServerRequestHandler == null && myServerRequestTemp != null) {
                myRequestQueue.Enqueue(request);
                if (!waitForCommit) {
                    request.DispatchResponse();
                }
            } else if (myRequestQueue != null) {
                myRequestQueue.Enqueue(request);
            }
        }

        /// <summary>
        /// Each queued request is handed to myServerRequestHandler and its response dispatched in
        /// queue order; while no handler is set, the requests stay queued.
        /// </summary>
        internal void DispatchQueuedServerRequests() {
            if (myRequestQueue.Count > 0) {
                while (myServerRequestHandler != null && myRequestQueue.Count > 0) {
                    ServerRequestArgs request = myRequestQueue.Dequeue();
                    myServerRequestHandler(this, request);
                    request.DispatchResponse();
                }
            }
        }

        /// <summary>
        /// If the object is already attached or mid-transaction, the new handler is ignored, yet
        /// the queue is still drained with whatever handler is set. Mid-transaction that handler is
        /// null, so nothing is sent.
        /// </summary>
        public virtual void AttachServerRequestHandler(ServerRequestHandler handler) {
            if (!IsAttached) {
                myServerRequestHandler += handler;
            }
            DispatchQueuedServerRequests();
        }

        /// <summary>
        /// Clears every attached handler at once. Queued requests stay, and new ones queue until a
        /// handler is attached again.
        /// </summary>
        public void DetachServerRequestHandler() {
            myServerRequestHandler = null;
        }

        public void AttachObjectRenameHandler(ObjectRenameHandler handler) {
            myObjectRenameHandler += handler;
        }

        public void DetachObjectRenameHandler() {
            myObjectRenameHandler = null;
        }

        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// With the queue null afterwards, later requests are dropped, and
        /// AttachServerRequestHandler throws when it reads the queue's count.
        /// </summary>
        public virtual void Cleanup() {
            myServerRequestHandler = null;
            myObjectRenameHandler = null;
            myRequestQueue = null;
            myServerRequestTemp = null;
            myName = null;
        }

        public virtual string Description  {
            get  {
                return myDescription;
            }

            set  {
                // A description can be replaced only once one is set; while it is null the setter
                // throws.
                if (myDescription == null) {
                    throw new NotSupportedException();
                }
                myDescription = value;
            }
        }

        /// <summary>
        /// Parks the handler so that later requests queue. It does nothing when detached, so a
        /// detached object never enters a transaction.
        /// </summary>
        public virtual void BeginTransaction() {
            if (myServerRequestHandler != null) {
                myServerRequestTemp = myServerRequestHandler;
                myServerRequestHandler = null;
            }
        }

        /// <summary>
        /// Restores the handler before replaying, so each queued request is sent in order. The
        /// version is then bumped once for the whole batch.
        /// </summary>
        public virtual void CommitTransaction() {
            if (myServerRequestTemp != null) {
                myServerRequestHandler = myServerRequestTemp;
                myServerRequestTemp = null;
                DispatchQueuedServerRequests();
                IncrementVersion();
            }
        }

        /// <summary>
        /// Discards queued requests unsent and reloads the object's state by name through
        /// GetInstance.
        /// </summary>
        public virtual void RollbackTransaction() {
            if (myServerRequestTemp != null) {
                myRequestQueue.Clear();
                myServerRequestHandler = myServerRequestTemp;
                myServerRequestTemp = null;
                GetInstance(Name);
            }
        }

        /// <summary>
        /// Unlike Cleanup, this keeps the name and the rename handler.
        /// </summary>
        void IDisposable.Dispose() {
            myRequestQueue.Clear();
            myRequestQueue = null;
            myServerRequestHandler = null;
            myServerRequestTemp = null;
        }

        protected void IncrementVersion() {
            lock (myVersionLock) {
                ++myInternalVersion;
            }
        }
    }
}
