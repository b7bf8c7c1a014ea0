/*
 * Base for msnp objects, adding two handlers to the server request handler of the base class: an
 * object request handler that looks up other objects by name, and an object register handler that
 * announces new instances. Registrations sent before any register handler is attached wait in a
 * queue, which AttachObjectRegisterHandler drains. Property changes on an attached object go to
 * the server as commands that keep a literal "{0}" in their text. The local state changes in the
 * request callback or through NotifyObjectRename.
 */
namespace MilaRo.Plugins.Msnp
{
    using System;
    using System.Xml;
    using System.Collections.Generic;

    public class MsnpObjectBase : MilaRoObjectBase
    {
        private ObjectRequestHandler myObjectRequest = null;
        private ObjectRegisterHandler myObjectRegister = null;
        /// <summary>
        /// Instances passed to SendObjectRegister while no register handler is attached, kept in
        /// arrival order.
        /// </summary>
        private Queue<MsnpObjectBase> myRegistrationQueue = null;

        public MsnpObjectBase() : base() {
            this.myRegistrationQueue = new Queue<MsnpObjectBase>();
        }

        public MsnpObjectBase(string name) : base(name) {
            this.myRegistrationQueue = new Queue<MsnpObjectBase>();
        }

        protected ObjectRequestHandler ObjectRequest {
            get { return this.myObjectRequest; }
        }

        protected ObjectRegisterHandler ObjectRegister {
            get { return this.myObjectRegister; }
        }

        protected override string PluginNamespace {
            get { return "msnp"; }
        }

        public virtual MsnpObjectTypes MsnpType {
            get { return MsnpObjectTypes.Unknown; }
        }

        /// <summary>
        /// Example: value x sends rename {0} description: "x". The callback stores the value, and
        /// an unattached object stores it at once.
        /// </summary>
        public override string Description {
            get { return base.Description; }
            set {
                this.SendServerRequest(string.Format("rename {{0}} description: \"{1}\"", this.myName, value), delegate(object sender, ServerRequestArgs e) { this.myDescription = value; });

                if (!this.IsAttached) {
                    this.myDescription = value;
                }
            }
        }

        public override string Name {
            get { return base.Name; }
            // An unattached object renames itself locally. An attached one sends a rename and sets
            // myName only in the callback.
            set {
                if (!this.IsAttached) {
                    base.Name = value;
                    return;
                }

                this.SendServerRequest(string.Format("rename {{0}} {0}", value), delegate(object sender, ServerRequestArgs e)
                {
                    this.myName = value;
                }, true);
            }
        }

        /// <summary>
        /// Only objects that implement IHintLoadable and have a non-empty name send "serialize
        /// &lt;name&gt;". The response's document element then goes to LoadFromCachedXml.
        /// </summary>
        protected override void GetInstance(string name) {
            if (this is IHintLoadable && name != null && name != "") {
                this.SendServerRequest(string.Format("serialize {0}", name), OnSerializeResponse);
            }
        }

        private void OnSerializeResponse(object sender, ServerRequestArgs e) {
            ((IHintLoadable)this).LoadFromCachedXml(e.Response.Document.DocumentElement);
        }

        /// <summary>
        /// Changes the name without sending anything to the server.
        /// </summary>
        internal void SetName(string newName) {
            this.myName = newName;
        }

        /// <summary>
        /// Handlers are combined, so several can be attached, and DetachObjectRequestHandler
        /// removes all of them.
        /// </summary>
        public virtual void AttachObjectRequestHandler(ObjectRequestHandler handler) {
            this.myObjectRequest += handler;
        }

        public void DetachObjectRequestHandler() {
            this.myObjectRequest = null;
        }

        /// <summary>
        /// The first attached handler receives every queued instance, once, with this object as
        /// sender. A null handler leaves them queued.
        /// </summary>
        public virtual void AttachObjectRegisterHandler(ObjectRegisterHandler handler) {
            this.myObjectRegister += handler;
            while (handler != null && this.myRegistrationQueue.Count > 0) {
                MsnpObjectBase instance = this.myRegistrationQueue.Dequeue();
                handler.Invoke(this, new ObjectRegisterArgs(instance.Name, instance));
            }
        }

        public void DetachObjectRegisterHandler() {
            this.myObjectRegister = null;
        }

        /// <summary>
        /// Every attached handler receives the same args, so the result is the Response left by the
        /// last one. With no handler attached, invoking the null delegate throws a
        /// NullReferenceException.
        /// </summary>
        protected object SendObjectRequest(string name) {
            ObjectRequestArgs e = new ObjectRequestArgs(name);
            this.myObjectRequest.Invoke(this, e);
            return e.Response;
        }

        protected void SendObjectRegister(MsnpObjectBase instance) {
            if (this.myObjectRegister != null) {
                ObjectRegisterArgs e = new ObjectRegisterArgs(instance.Name, instance);
                this.myObjectRegister.Invoke(this, e);
            } else {
                this.myRegistrationQueue.Enqueue(instance);
            }
        }

        /// <summary>
        /// Example: literal abc sends "add 'abc' {0}", and DeleteLiteral sends "del {0} 'abc'". Add
        /// and Delete below build the same commands without the quotes.
        /// </summary>
        protected virtual void AddLiteral(string literal) {
            this.SendServerRequest(string.Format("add '{0}' {{0}}", literal, this.myName));
        }

        protected virtual void DeleteLiteral(string literal) {
            this.SendServerRequest(string.Format("del {{0}} '{0}'", literal, this.myName));
        }

        protected virtual void Add(string literal) {
            this.SendServerRequest(string.Format("add {0} {{0}}", literal, this.myName));
        }

        protected virtual void Delete(string literal) {
            this.SendServerRequest(string.Format("del {{0}} {0}", literal, this.myName));
        }

        /// <summary>
        /// Also returns true when the object already carries newName, without changing anything or
        /// bumping the version.
        /// </summary>
        public virtual bool NotifyObjectRename(string oldName, string newName) {
            if (this.myName == oldName) {
                this.myName = newName;
                this.IncrementVersion();
                return true;
            }

            if (this.myName == newName) {
                return true;
            }

            return false;
        }

        public void Rename(string newName) {
            if (!this.IsAttached) {
                throw new InvalidOperationException("Cannot rename an unattached object.");
            }

            this.SendServerRequest(string.Format("rename {{0}} {1}", this.myName, newName));
        }

        /// <summary>
        /// The register handler is attached before the server handler, so any instances queued in
        /// the target are handed over during that call.
        /// </summary>
        protected void AttachHandlers(MsnpObjectBase instance) {
            instance.AttachObjectRequestHandler(this.ObjectRequest);
            instance.AttachObjectRegisterHandler(this.ObjectRegister);
            instance.AttachServerRequestHandler(this.ServerRequest);
        }

        public override void AttachServerRequestHandler(ServerRequestHandler handler) {
            base.AttachServerRequestHandler(handler);
        }

        protected override void LoadAttributes(XmlElement element) {
            base.LoadAttributes(element);
        }
    }
}
