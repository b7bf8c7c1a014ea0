/*
 * Keeps a name-keyed cache of objects of one type and resolves names through three delegate hooks
 * that outside code attaches. The request hook may supply an existing instance, the register hook
 * is told about instances created here, and the unregister hook about ones dropped. BaseGetObject
 * is the central path: it tries the cache, then the request hook, then creates a fresh instance
 * that it registers and caches. Enumeration fills entries that hold null before it yields
 * anything. Subclasses fill the cache from XML through LoadList.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;

namespace MilaRo {
    public abstract class MilaRoCollectionBase<T> : MilaRoObjectBase, IDisposable, IEnumerable<T> where T : MilaRoObjectBase, new() {

        protected abstract void LoadList(System.Xml.XmlElement element);

        /// <summary>
        /// Backing delegate for the request hook; AttachObjectRequestHandler also adds to it
        /// directly. It is raised with no null check, so a handler must be attached before any
        /// lookup reaches SendObjectRequest.
        /// </summary>
        private ObjectRequestHandler myObjectRequest;
        private event ObjectRequestHandler ObjectRequest {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                myObjectRequest += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                myObjectRequest -= value;
            }
        }

        private ObjectRegisterHandler myObjectRegister;
        private event ObjectRegisterHandler ObjectRegister {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                myObjectRegister += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                myObjectRegister -= value;
            }
        }

        private ObjectUnregisterHandler myObjectUnregister;
        private event ObjectUnregisterHandler ObjectUnregister {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                myObjectUnregister += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                myObjectUnregister -= value;
            }
        }

        /// <summary>
        /// Name-to-instance cache. A name may map to null until its object is loaded.
        /// </summary>
        private Dictionary<string, T> myItems;
        public MilaRoCollectionBase() {
            myItems = new Dictionary<string, T>();
        }

        public int Count {
            get {
                return InternalList.Count;
            }
        }

        protected Dictionary<string, T> InternalList {
            get {
                return myItems;
            }
        }

        public void AttachObjectRequestHandler(ObjectRequestHandler handler) {
            myObjectRequest += handler;
        }

        public void AttachObjectRegisterHandler(ObjectRegisterHandler handler) {
            myObjectRegister += handler;
        }

        public void AttachObjectUnregisterHandler(ObjectUnregisterHandler handler) {
            myObjectUnregister += handler;
        }

        /// <summary>
        /// Resolves a name in three steps and always leaves the result cached. For example, take
        /// "alice" with no cache entry and no handler that supplies one: a new T is created, loaded
        /// through GetInstance("alice"), passed to the register hook, stored and returned. A later
        /// call returns that cached instance without raising any hook.
        /// </summary>
        protected T BaseGetObject(string name) {
            T localCopy = null;
            if (myItems.ContainsKey(name)) {
                localCopy = myItems[name];
            }

            if (localCopy == null) {
                localCopy = SendObjectRequest(name);
            }

            if (localCopy == null) {
                // No existing instance in either collection or software, create one locally
                localCopy = new T();
                localCopy.GetInstance(name);

                // Pass the new instance to the event dispatcher
                ObjectRegisterArgs e = new ObjectRegisterArgs(name, localCopy);
                myObjectRegister(name, e);
            }

            // Cache the instance locally
            myItems[name] = localCopy;

            return localCopy;
        }

        /// <summary>
        /// Asks the request hook on every read and never reads or fills the cache, so it returns
        /// null when no handler supplies a T. Subclasses can override it to use BaseGetObject.
        /// </summary>
        public virtual T this[string name] {
            get {
                return SendObjectRequest(name);
            }
        }

        /// <summary>
        /// The as-cast yields null both when no handler set Response and when the response is not a
        /// T.
        /// </summary>
        protected T SendObjectRequest(string name) {
            ObjectRequestArgs handlerArgs = new ObjectRequestArgs(name);
            myObjectRequest(this, handlerArgs);
            return handlerArgs.Response as T;
        }

        protected void SendObjectRegister(string name, T instance) {
            ObjectRegisterArgs handlerArgs = new ObjectRegisterArgs(name, instance);
            myObjectRegister(this, handlerArgs);
        }

        protected void SendObjectUnregister(string name, T instance) {
            ObjectRegisterArgs handlerArgs = new ObjectRegisterArgs(name, instance);
            myObjectUnregister(this, handlerArgs);
        }

        /// <summary>
        /// Drops the cache and all three hooks without calling Cleanup on the cached items. After
        /// this, Count throws because the cache field is null.
        /// </summary>
        void IDisposable.Dispose() {
            myItems.Clear();
            myItems = null;

            myObjectUnregister = null;
            myObjectRegister = null;
            myObjectRequest = null;
        }

        public override void Cleanup() {
            // A name whose object is not loaded yet holds null.
            foreach (T item in myItems.Values) {
                if (item != null) {
                    item.Cleanup();
                }
            }
            myObjectRequest = null;
            myObjectRegister = null;
            myObjectUnregister = null;

            myItems.Clear();
        }

        /// <summary>
        /// Keys are copied first because BaseGetObject writes back into the dictionary, and
        /// changing a dictionary while enumerating its key collection throws. Every null entry is
        /// resolved before a snapshot list of the values is returned.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator() {
            string[] keys = new string[this.InternalList.Keys.Count];
            this.InternalList.Keys.CopyTo(keys, 0);
            foreach (string item in keys) {
                if (this.InternalList[item] == null) {
                    this.BaseGetObject(item);
                }
            }
            return (new List<T>(myItems.Values)).GetEnumerator();
        }

        /// <summary>
        /// Yields the cache's key/value pairs as they stand, unresolved nulls included, and loads
        /// nothing.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return myItems.GetEnumerator();
        }
    }
}
