/*
 * Base for relation lists loaded from cached XML, where each "entry" element becomes an entry with
 * a type string and data. An "indirect" entry stores another object's name and is resolved through
 * the object request handler whenever it is read. Other entry types hold the object returned by
 * the subclass's CreateDataInstance. Renames update the stored names in indirect and weak entries.
 */
namespace MilaRo.Plugins.Msnp
{
    using System;
    using System.Xml;
    using System.Collections;
    using System.Collections.Generic;

    public abstract class MsnpRelationObject : MsnpObjectBase, IHintLoadable, IEnumerable
    {
        protected List<MsnpRelationEntry> myEntries;

        public MsnpRelationObject()
            : base() {
            this.myName = null;
            this.myEntries = new List<MsnpRelationEntry>();
        }

        /// <summary>
        /// Calls the parameterless base constructor and sets myName directly.
        /// </summary>
        public MsnpRelationObject(string name)
            : base() {
            this.myName = name;
            this.myEntries = new List<MsnpRelationEntry>();
        }

        /// <summary>
        /// Returning null drops the entry during loading.
        /// </summary>
        protected abstract IRelationObjectData CreateDataInstance(XmlElement item);

        /// <summary>
        /// An indirect entry triggers an object request on every access, while other entries return
        /// their stored data.
        /// </summary>
        public object this[int index] {
            get {
                switch (this.myEntries[index].Type) {
                    case "indirect":
                        return this.SendObjectRequest((string)this.myEntries[index].Data);
                    default:
                        return this.myEntries[index].Data;
                }
            }
        }

        public int Count {
            get { return this.myEntries.Count; }
        }

        public override bool NotifyObjectRename(string oldName, string newName) {
            bool modified = base.NotifyObjectRename(oldName, newName);

            for (int i = 0; i < this.myEntries.Count; ++i) {
                // Only string data equal to oldName is replaced, so entries holding other objects
                // are left as they are.
                if (myEntries[i].Type == "indirect" || myEntries[i].Type == "weak") {
                    if (myEntries[i].Data as string == oldName) {
                        myEntries[i].Data = newName;
                        modified = true;
                    }
                }
            }

            return modified;
        }

        /// <summary>
        /// The whole array is built first, so every indirect entry is requested before enumeration
        /// begins.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            object[] items = new object[this.myEntries.Count];
            int i = 0;

            foreach (MsnpRelationEntry entry in this.myEntries) {
                switch (this.myEntries[i].Type) {
                    case "indirect":
                        items[i] = SendObjectRequest((string)this.myEntries[i].Data);
                        break;
                    default:
                        items[i] = this.myEntries[i].Data;
                        break;
                }

                i++;
            }

            return items.GetEnumerator();
        }

        void IHintLoadable.LoadFromCachedXml(XmlElement element) {
            // Replaces the list, so a reload discards all earlier entries.
            this.myEntries = new List<MsnpRelationEntry>();

            // The identifier only fills in a missing name, so a name given to the constructor is
            // kept.
            if (element.Attributes["identifier"] != null && this.myName == null) {
                this.myName = element.Attributes["identifier"].Value;
            }

            if (element["description"] != null) {
                this.myDescription = element["description"].InnerText;
            } else {
                this.myDescription = "";
            }

            // Only element children are read, so text or a comment between them is skipped.
            foreach (XmlElement item in element.SelectNodes("*")) {
                if (item.Name == "entry") {
                    MsnpRelationEntry entry = new MsnpRelationEntry();

                    // Without a type attribute the type stays null, and the entry takes the
                    // default branch below.
                    if (item.Attributes["type"] != null) {
                        entry.Type = item.Attributes["type"].Value;
                    }

                    switch (entry.Type) {
                        case "indirect":
                            entry.Data = item.InnerText;
                            break;
                        default:
                            entry.Data = this.CreateDataInstance(item);
                            break;
                    }

                    if (entry.Data != null) {
                        this.myEntries.Add(entry);
                    }
                }
            }

            this.IncrementVersion();
        }

        protected class MsnpRelationEntry
        {
            internal string Type;
            internal object Data;
        }
    }
}
