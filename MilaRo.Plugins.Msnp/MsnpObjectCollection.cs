namespace MilaRo.Plugins.Msnp
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>
    /// The objects of the msnp plugin, one cached instance per name. A name is resolved from the
    /// server's serialization into a node, person, group, expr or imbitmap. Every object gets this
    /// collection's object request, object register and server request handlers, and the plugin's
    /// watch events keep the cached objects in step with the server.
    /// </summary>
    public class MsnpObjectCollection : MsnpObjectBase
    {
        private Dictionary<string, MsnpObjectBase> myItems;

        internal MsnpObjectCollection()
            : base() {
            this.myItems = new Dictionary<string, MsnpObjectBase>();
            // The collection answers its own handlers, so AttachHandlers hands them to every object.
            this.AttachObjectRequestHandler(this.Object_Request);
            this.AttachObjectRegisterHandler(this.Object_Register);
        }

        /// <summary>
        /// Returns the cached object, or loads it from the server's serialization. Returns null
        /// when the server holds no object of that name.
        /// </summary>
        public MsnpObjectBase this[string name] {
            get {
                lock (this.myItems) {
                    MsnpObjectBase instance;
                    if (this.myItems.TryGetValue(name, out instance)) {
                        return instance;
                    }

                    XmlElement element = this.Serialize(name);
                    if (element == null) {
                        return null;
                    }

                    switch (element.Name) {
                        case "node":
                            instance = new MsnpNode();
                            break;
                        case "person":
                            instance = new MsnpPerson();
                            break;
                        case "group":
                            instance = new MsnpGroup();
                            break;
                        case "expr":
                            instance = new MsnpExpr();
                            break;
                        case "imbitmap":
                            instance = new MsnpImBitmap();
                            break;
                        default:
                            return null;
                    }

                    this.AttachHandlers(instance);
                    ((IHintLoadable)instance).LoadFromCachedXml(element);
                    this.myItems[instance.Name] = instance;
                    return instance;
                }
            }
        }

        private XmlElement Serialize(string name) {
            try {
                return this.SendServerRequest(string.Format("serialize {0}", name)).Document.DocumentElement;
            } catch (MilaRoException) {
                return null;
            }
        }

        private void Object_Request(object sender, ObjectRequestArgs e) {
            e.Response = this[e.Name];
        }

        /// <summary>
        /// Takes a new object into the cache. One that the server does not hold yet is created
        /// there first, a person with the handle it was made with; the object then loads itself
        /// through the serialize request that its constructor queued.
        /// </summary>
        private void Object_Register(object sender, ObjectRegisterArgs e) {
            MsnpObjectBase instance = e.Instance as MsnpObjectBase;
            lock (this.myItems) {
                if (instance == null || this.myItems.ContainsKey(e.Name)) {
                    return;
                }

                if (this.Serialize(e.Name) == null) {
                    string command = string.Format("new {0} {1}", instance.MsnpType.ToString().ToLower(), e.Name);
                    MsnpPerson person = instance as MsnpPerson;
                    if (person != null && person.Handle != null) {
                        command += " " + person.Handle;
                    }
                    this.SendServerRequest(command);
                }

                this.myItems[e.Name] = instance;
                this.AttachHandlers(instance);
            }
        }

        /// <summary>
        /// Only object events change objects. Their first child names the object. A data event carries its new
        /// serialization next, a rename event its new name.
        /// </summary>
        internal void DispatchWatchEvent(WatchEventArgs e) {
            if (((EventMessage)e.Message).Type != WatchTypes.Object) {
                return;
            }

            XmlElement element = e.Message.Element;
            string name = element.ChildNodes[0].InnerText;
            MsnpObjectBase instance;

            lock (this.myItems) {
                switch (((EventMessage)e.Message).Code) {
                    case WatchCodes.Data:
                        if (this.myItems.TryGetValue(name, out instance)) {
                            ((IHintLoadable)instance).LoadFromCachedXml((XmlElement)element.ChildNodes[1]);
                        }
                        break;
                    case WatchCodes.Rename:
                        string newName = element.ChildNodes[1].InnerText;
                        foreach (MsnpObjectBase item in this.myItems.Values) {
                            item.NotifyObjectRename(name, newName);
                        }
                        if (this.myItems.TryGetValue(name, out instance)) {
                            this.myItems.Remove(name);
                            this.myItems[newName] = instance;
                        }
                        break;
                    case WatchCodes.Collect:
                        if (this.myItems.TryGetValue(name, out instance)) {
                            this.myItems.Remove(name);
                            instance.DetachServerRequestHandler();
                        }
                        break;
                }
            }
        }
    }
}
