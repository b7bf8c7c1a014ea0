/*
 * Represents a named group whose members, persons or nested groups, are held only as a list of
 * names and resolved to objects on demand through SendObjectRequest. Adding and removing first
 * pass the change on through the base class. The local name list is edited directly only while the
 * group is not attached. While attached, the list changes only when LoadFromCachedXml rebuilds it
 * or a rename is reported.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections;

namespace MilaRo.Plugins.Msnp
{
    public class MsnpGroup : MsnpObjectBase, IHintLoadable, IEnumerable<MsnpObjectBase>
    {
        /// <summary>
        /// Member names in insertion order. Add never inserts a duplicate, but LoadFromCachedXml
        /// takes whatever the XML lists.
        /// </summary>
        private List<string> myItems;

        /// <summary>
        ///  Entry Constructor
        /// </summary>

        public MsnpGroup()
            : this(null)
        {
        }

        /// <summary>
        ///  Normal Constructor
        /// </summary>

        public MsnpGroup(string name)
            : base(name)
        {
            // The list is created here, so the parameterless constructor, which chains with a null
            // name, also gets an empty member list.
            myItems = new List<string>();
        }

        public override MsnpObjectTypes MsnpType
        {
            get
            {
                return MsnpObjectTypes.Group;
            }
        }

        public int Count
        {
            get
            {
                // Counts stored names, including any that would not resolve to an object when
                // enumerated.
                return myItems.Count;
            }
        }

        public MsnpObjectBase this[int index]
        {
            get
            {
                // Resolves the name at this position on every access. The result is null when the
                // request yields nothing that is an MsnpObjectBase, and an out-of-range index
                // throws from the list.
                return SendObjectRequest(myItems[index]) as MsnpObjectBase;
            }
        }

        public void Add(MsnpPerson person)
        {
            SendObjectRegister(person);

            base.Add(person.Name);
            // When detached, the name is recorded locally unless it is already present. When
            // attached, the local list is left untouched here.
            if (!IsAttached)
            {
                if (!myItems.Contains(person.Name))
                    myItems.Add(person.Name);
            }
        }

        public void Add(MsnpGroup group)
        {
            SendObjectRegister(group);

            base.Add(group.Name);
            if (!IsAttached)
            {
                if (!myItems.Contains(group.Name))
                    myItems.Add(group.Name);
            }
        }

        public void Remove(MsnpPerson person)
        {
            base.Delete(person.Name);
            if (!IsAttached)
            {
                if (myItems.Contains(person.Name))
                    myItems.Remove(person.Name);
            }
        }

        public void Remove(MsnpGroup group)
        {
            base.Delete(group.Name);
            if (!IsAttached)
            {
                if (myItems.Contains(group.Name))
                    myItems.Remove(group.Name);
            }
        }

        public void Remove(int index)
        {
            // The name is read from the list before anything is sent, so an index outside the list
            // throws before any delete goes out.
            base.Delete(myItems[index]);
            if (!IsAttached)
                myItems.RemoveAt(index);
        }

        public override bool NotifyObjectRename(string oldName, string newName)
        {
            // Every matching entry is replaced, so a name that appears twice is updated twice. The
            // result is true if the base or any entry changed.
            bool hasChange = base.NotifyObjectRename(oldName, newName);

            for (int i = 0; i < myItems.Count; i++)
            {
                if (myItems[i] == oldName)
                {
                    myItems[i] = newName;
                    hasChange = true;
                }
            }

            return hasChange;
        }

        void IHintLoadable.LoadFromCachedXml(XmlElement element)
        {
            // Clearing first makes the load a full replacement of the membership rather than a
            // merge.
            myItems.Clear();

            // This method only ever sets Internal to true, and only when the attribute is "1". Any
            // other value, or a missing attribute, leaves the flag as it was.
            if (element.Attributes["internal"] != null
                && element.Attributes["internal"].Value == "1")
                Internal = true;

            // The name attribute is required: without it the attribute lookup returns null and
            // reading Value throws.
            myName = element.Attributes["name"].Value;

            if (element["description"] != null)
                myDescription = element["description"].InnerText;
            else
                myDescription = "";

            foreach (XmlElement node in element.ChildNodes)
            {
                // Only member children with a type attribute other than "weak" count, so members
                // with no type attribute are skipped as well.
                if (node.Name == "member" && node.Attributes["type"] != null
                    && node.Attributes["type"].Value != "weak")
                    myItems.Add(node.InnerText);
            }

            IncrementVersion();
        }

        IEnumerator<MsnpObjectBase> IEnumerable<MsnpObjectBase>.GetEnumerator()
        {
            // Enumeration works on a snapshot. All names are resolved up front and unresolved ones
            // are dropped, so later changes to the group do not affect an iteration in progress.
            List<MsnpObjectBase> items = new List<MsnpObjectBase>();

            foreach (string name in myItems)
            {
                MsnpObjectBase member = SendObjectRequest(name) as MsnpObjectBase;
                if (member != null)
                    items.Add(member);
            }

            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<MsnpObjectBase>)this).GetEnumerator();
        }
    }
}
