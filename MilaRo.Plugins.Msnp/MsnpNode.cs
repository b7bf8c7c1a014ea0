/*
 * Models a folder-like node whose name is a slash-separated path and which holds entries for child
 * nodes and persons. Its contents come from a cached "node" XML element passed to
 * LoadFromCachedXml, which rebuilds the entry list and the lazily created relation collection.
 * Entries store only a type and a name, so every lookup or enumeration asks the object request
 * handler for the live object by name. Adding, removing and moving are sent as command strings
 * through SendServerRequest, where the doubled braces leave a literal "{0}" in the text. Renames
 * reported later through NotifyObjectRename rewrite the stored entry names and are passed on to
 * the relations.
 */
namespace MilaRo.Plugins.Msnp
{
    using System;
    using System.Xml;
    using System.Xml.XPath;
    using System.Collections.Generic;

    /// <summary>
    /// A small reference to a child, holding its object type and its full name, which
    /// NotifyObjectRename rewrites in place.
    /// </summary>
    public class MsnpNodeEntry
    {
        public MsnpObjectTypes Type;
        public string Name;

        internal MsnpNodeEntry(MsnpObjectTypes type, string name) {
            this.Type = type;
            this.Name = name;
        }
    }

    public class MsnpNode : MsnpObjectBase, IHintLoadable, IRelationContainer, IEnumerable<MsnpObjectBase>
    {
        /// <summary>
        /// Child references in XML order; Count and the int indexer read this list.
        /// </summary>
        private List<MsnpNodeEntry> myItems;
        private MsnpRelationCollection myRelationList;

        public MsnpNode() : this(null) {
        }

        public MsnpNode(string name)
            : base(name) {
            this.myItems = new List<MsnpNodeEntry>();
        }

        public override MsnpObjectTypes MsnpType {
            get { return MsnpObjectTypes.Node; }
        }

        /// <summary>
        /// When the node is attached, the new path is split into parent and leaf and compared with
        /// the current name. A parent change sends an add and a leaf change sends a rename, and
        /// myName itself is not changed here. Example: "/a/b" to "/c/d" sends "add {0} /c" and then
        /// "rename {0} d".
        /// </summary>
        public override string Name {
            get {
                return base.Name;
            }
            set {
                if (!this.IsAttached) {
                    this.myName = value;
                    return;
                }

                // A value with no slash, such as "x", or with only a leading one, such as "/x",
                // yields an empty parent, which the checks below turn into "/".
                string[] newParts = value.Split('/');
                string newName = newParts[newParts.Length - 1];
                string[] newOtherParts = new string[newParts.Length - 1];
                Array.Copy(newParts, 0, newOtherParts, 0, newOtherParts.Length);
                string newParent = string.Join("/", newOtherParts);

                string[] oldParts = this.myName.Split('/');
                string oldName = oldParts[oldParts.Length - 1];
                string[] oldOtherParts = new string[oldParts.Length - 1];
                Array.Copy(oldParts, 0, oldOtherParts, 0, oldOtherParts.Length);
                string oldParent = string.Join("/", oldOtherParts);

                if(oldParent == "") {
                    oldParent = "/";
                }

                if (newParent == "") {
                    newParent = "/";
                }

                // The move is sent before the rename.
                if (oldParent != newParent) {
                    this.SendServerRequest(string.Format("add {{0}} {1}", this.myName, newParent), delegate(object sender, ServerRequestArgs e)
                    {
                        System.Threading.Thread.Sleep(500);
                    }, true);
                }

                if (oldName != newName) {
                    this.SendServerRequest(string.Format("rename {{0}} {1}", this.myName, newName), delegate(object sender, ServerRequestArgs e)
                    {
                    }, true);
                }
            }
        }

        /// <summary>
        /// Example: myName "root" with "a" gives "/a", and myName "/a" with "b" gives "/a/b". A
        /// trailing slash is not doubled, so "/" with "a" gives "/a".
        /// </summary>
        protected string AppendName(string name) {
            string label = this.myName;

            if (!label.EndsWith("/")) {
                label += "/";
            }

            label += name;

            if (label.StartsWith("root")) {
                label = label.Substring(4);
            }

            return label;
        }

        public int Count {
            get { return this.myItems.Count; }
        }

        /// <summary>
        /// Each access performs an object request. The result is null when the response is not an
        /// MsnpObjectBase.
        /// </summary>
        public MsnpObjectBase this[int index] {
            get {
                return this[this.myItems[index].Name];
            }
        }

        public MsnpObjectBase this[string name] {
            get {
                return this.SendObjectRequest(name) as MsnpObjectBase;
            }
        }

        /// <summary>
        /// Enumerating this node requests every child object, so this method and GetNodes each cost
        /// one request per entry.
        /// </summary>
        public MsnpPerson[] GetUsers() {
            List<MsnpPerson> users = new List<MsnpPerson>();

            foreach (MsnpObjectBase obj in this) {
                if (obj is MsnpPerson) {
                    users.Add((MsnpPerson)obj);
                }
            }

            return users.ToArray();
        }

        public MsnpNode[] GetNodes() {
            List<MsnpNode> nodes = new List<MsnpNode>();

            foreach (MsnpObjectBase obj in this) {
                if (obj is MsnpNode) {
                    nodes.Add((MsnpNode)obj);
                }
            }

            return nodes.ToArray();
        }

        /// <summary>
        /// Registration comes first, so the object reaches the register handler, or its queue,
        /// before the "add &lt;name&gt; {0}" command is sent.
        /// </summary>
        protected void AddObject(MsnpObjectBase instance) {
            this.SendObjectRegister(instance);
            this.SendServerRequest(string.Format("add {0} {{0}}", instance.Name, this.myName));
        }

        protected void RemoveObject(MsnpObjectBase instance) {
            this.SendServerRequest(string.Format("del {{0}} {1}", this.myName, instance.Name));
        }

        /// <summary>
        /// The parent is the text before the last slash, with "" mapped to "/", so "/a/b" gives
        /// "/a" and "/a" gives "/". An add is sent only when that parent differs from this node's
        /// name, but the instance is registered either way.
        /// </summary>
        public void Add(MsnpNode instance) {
            this.SendObjectRegister(instance);

            int slash = instance.Name.LastIndexOf("/");
            string parent = "";
            if (slash > 0) {
                parent = instance.Name.Substring(0, slash);
            }

            if (parent == "") {
                parent = "/";
            }

            if (parent != this.Name) {
                this.AddObject(instance);
            }
        }

        /// <summary>
        /// A node is removed with "collect &lt;name&gt;" rather than the "del" command used for
        /// persons.
        /// </summary>
        public void Remove(MsnpNode instance) {
            this.SendServerRequest(string.Format("collect {0}", instance.Name));
        }

        public void Add(MsnpPerson instance) {
            // AddObject registers the person.
            this.AddObject(instance);
        }

        public void Remove(MsnpPerson instance) {
            this.RemoveObject(instance);
        }

        /// <summary>
        /// The base call updates this node's own name, and the entries and relations are then
        /// checked too. The result is true if any of them matched.
        /// </summary>
        public override bool NotifyObjectRename(string oldName, string newName) {
            bool modified = base.NotifyObjectRename(oldName, newName);

            foreach (MsnpNodeEntry entry in this.myItems) {
                // The entry itself or a path below it is renamed, so renaming "/a" rewrites "/a"
                // and "/a/b" but not "/ab", and only the leading oldName is replaced.
                if (entry.Name == oldName || entry.Name.StartsWith(oldName + "/")) {
                    entry.Name = newName + entry.Name.Substring(oldName.Length);
                    modified = true;
                }
            }

            if (this.myRelationList != null) {
                modified |= this.myRelationList.NotifyObjectRename(oldName, newName);
            }

            return modified;
        }

        public override void AttachObjectRegisterHandler(ObjectRegisterHandler handler) {
            base.AttachObjectRegisterHandler(handler);

            if (this.myRelationList != null) {
                this.myRelationList.AttachObjectRegisterHandler(handler);
            }
        }

        /// <summary>
        /// Ignored while the node is already attached, so a repeat call adds no handler to this
        /// node or to its relations.
        /// </summary>
        public override void AttachServerRequestHandler(ServerRequestHandler handler) {
            if (!this.IsAttached) {
                base.AttachServerRequestHandler(handler);

                if (this.myRelationList != null) {
                    this.myRelationList.AttachServerRequestHandler(handler);
                }
            }
        }

        public override void AttachObjectRequestHandler(ObjectRequestHandler handler) {
            base.AttachObjectRequestHandler(handler);

            if (this.myRelationList != null) {
                this.myRelationList.AttachObjectRequestHandler(handler);
            }
        }

        /// <summary>
        /// Created on first use under the node's current name and wired to the node's handlers.
        /// LoadFromCachedXml creates it the same way if needed.
        /// </summary>
        public MsnpRelationCollection Relations {
            get {
                if (this.myRelationList == null) {
                    this.myRelationList = new MsnpRelationCollection(this.Name);
                    this.AttachHandlers(this.myRelationList);
                }

                return this.myRelationList;
            }
        }

        /// <summary>
        /// The identifier attribute is required, because a missing one makes the Value access below
        /// throw.
        /// </summary>
        void IHintLoadable.LoadFromCachedXml(XmlElement element) {
            if (element.Name != "node") {
                throw new Exception("Invalid serialization data.");
            }

            string identifier = element.Attributes["identifier"].Value;

            if (element["description"] != null) {
                this.myDescription = element["description"].InnerText;
            } else {
                this.myDescription = "";
            }

            // A path attribute sets the full name outright. Otherwise a non-root identifier is
            // appended to the current name unless the name already ends with it, so myName "/a"
            // and identifier "b" give "/a/b", while "/a/b" stays as it is.
            if (element.Attributes["path"] != null) {
                identifier = element.Attributes["path"].Value;
                this.myName = identifier;
            } else if (identifier != "root" && this.myName != null && !this.myName.EndsWith("/" + identifier)) {
                identifier = this.AppendName(identifier);
                this.myName = identifier;
            }

            this.myItems.Clear();
            MsnpNodeEntry e;

            // Child "node" elements become entries under this node's path via AppendName, and
            // "user" elements use their text as the name. Any other element is skipped.
            foreach (XmlElement item in element.ChildNodes) {
                e = null;

                switch (item.Name) {
                    case "node":
                        e = new MsnpNodeEntry(MsnpObjectTypes.Node, this.AppendName(item.Attributes["identifier"].Value));
                        break;
                    case "user":
                        e = new MsnpNodeEntry(MsnpObjectTypes.Person, item.InnerText);
                        break;
                }

                if (e != null) {
                    this.myItems.Add(e);
                }
            }

            if (this.myRelationList == null) {
                this.myRelationList = new MsnpRelationCollection(this.Name);
                this.AttachHandlers(this.myRelationList);
            }

            // The version is bumped only after both the entries and the relations are rebuilt.
            this.myRelationList.LoadFromNodes(element.SelectNodes("relation"));
            this.IncrementVersion();
        }

        /// <summary>
        /// The list is filled before it is returned, so every child is requested up front, and
        /// later changes to myItems do not affect an enumeration in progress.
        /// </summary>
        IEnumerator<MsnpObjectBase> IEnumerable<MsnpObjectBase>.GetEnumerator() {
            List<MsnpObjectBase> list = new List<MsnpObjectBase>();

            foreach (MsnpNodeEntry entry in this.myItems) {
                list.Add(this.SendObjectRequest(entry.Name) as MsnpObjectBase);
            }

            return list.GetEnumerator();
        }

        /// <summary>
        /// Builds the same snapshot as the generic enumerator.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            List<MsnpObjectBase> list = new List<MsnpObjectBase>();

            foreach (MsnpNodeEntry entry in this.myItems) {
                list.Add(this.SendObjectRequest(entry.Name) as MsnpObjectBase);
            }

            return list.GetEnumerator();
        }
    }

}
