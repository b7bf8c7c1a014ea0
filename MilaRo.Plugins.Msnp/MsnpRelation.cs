namespace MilaRo.Plugins.Msnp
{
    using System;
    using System.Xml;

    /// <summary>
    /// One relation of a container: the contact it is about, its action and its direction. The
    /// server's uid is its Name, and the index is its position in the container's list.
    /// </summary>
    public class MsnpRelation : MsnpObjectBase, IHintLoadable
    {
        private string myContainer;
        private string myContact;
        private RelationActionType myAction;
        private RelationDirectionType myDirection;
        private int myIndex;

        /// <summary>
        /// A relation of the given container, loaded later from its cached XML.
        /// </summary>
        internal MsnpRelation(string container)
            : base() {
            this.myContainer = container;
        }

        /// <summary>
        /// A new relation, to be added to a container through MsnpRelationCollection.Add.
        /// </summary>
        public MsnpRelation(string contactName, RelationActionType action, RelationDirectionType direction)
            : base() {
            this.myContact = contactName;
            this.myAction = action;
            this.myDirection = direction;
            this.myIndex = -1;
        }

        public string ContainerName {
            get { return this.myContainer; }
            internal set { this.myContainer = value; }
        }

        public string ContactName {
            get { return this.myContact; }
        }

        public RelationActionType Action {
            get { return this.myAction; }
        }

        public RelationDirectionType Direction {
            get { return this.myDirection; }
        }

        public int Index {
            get { return this.myIndex; }
        }

        internal void SetIndex(int index) {
            this.myIndex = index;
        }

        /// <summary>
        /// Follows a rename of the relation itself, of its container and of its contact.
        /// </summary>
        public override bool NotifyObjectRename(string oldName, string newName) {
            bool modified = base.NotifyObjectRename(oldName, newName);

            if (this.myContainer == oldName) {
                this.myContainer = newName;
                modified = true;
            }

            if (this.myContact == oldName) {
                this.myContact = newName;
                modified = true;
            }

            return modified;
        }

        void IHintLoadable.LoadFromCachedXml(XmlElement element) {
            this.myName = element.Attributes["uid"].Value;
            this.myContact = element.GetAttribute("contact");
            this.myAction = (RelationActionType)Enum.Parse(typeof(RelationActionType), element.GetAttribute("action"), true);
            this.myDirection = (RelationDirectionType)Enum.Parse(typeof(RelationDirectionType), element.GetAttribute("direction"), true);
            this.IncrementVersion();
        }
    }
}
