/*
 * Holds the ordered relations of one container and turns edits into text requests sent through
 * SendServerRequest, each naming the container stored in myContainer. Adding or removing a
 * relation only sends the request and updates that relation's own state. The local list itself is
 * rebuilt from XML by LoadFromNodes or LoadFromCachedXml, which reuse existing relation objects by
 * uid, take positions as indexes and clean up relations that vanished. Handlers attached to the
 * collection are forwarded to the relations it holds, and renames are passed down to them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

using System.Xml;

namespace MilaRo.Plugins.Msnp
{
    public class MsnpRelationCollection : MsnpObjectBase, IHintLoadable, IEnumerable<MsnpRelation>
    {
        /// <summary>
        /// Relation objects as last loaded; each relation's Index is the position it was given at
        /// load time.
        /// </summary>
        private List<MsnpRelation> myItems;
        /// <summary>
        /// Container name written into each server request. The parameterless constructor leaves it
        /// null.
        /// </summary>
        private string myContainer;

        /// <summary>
        ///  Root
        /// </summary>

        public MsnpRelationCollection()
            : base(null)
        {
            myItems = new List<MsnpRelation>();
        }

        /// <summary>
        ///  Custom Entry
        /// </summary>

        public MsnpRelationCollection(string name)
            : base(null)
        {
            myContainer = name;
            myItems = new List<MsnpRelation>();
        }

        /// <summary>
        ///  Get Relation By Index
        /// </summary>

        public MsnpRelation this[int index]
        {
            get
            {
                // Throws InvalidOperationException when detached, even if relations are loaded.
                if (!IsAttached)
                    throw new InvalidOperationException("Cannot access relations while not attached.");

                if (myItems.Count < index)
                    System.Threading.Thread.Sleep(500);

                return myItems[index];
            }
        }

        /// <summary>
        ///  Get Relation By Contact UID
        /// </summary>

        public MsnpRelation this[string uid]
        {
            get
            {
                if (!IsAttached)
                    throw new InvalidOperationException("Cannot access relations while not attached.");

                // Linear search comparing each relation's Name with the uid. The first match wins,
                // and no match throws KeyNotFoundException rather than returning null.
                for (int i = 0; i < myItems.Count; i++)
                {
                    if (myItems[i].Name == uid)
                        return myItems[i];
                }
                throw new KeyNotFoundException();
            }
        }

        public int Count
        {
            get { return myItems.Count; }
        }

        /// <summary>
        ///  Add a new relation to the container.
        /// </summary>
        /// <param name="relation">Relation to add</param>

        public void Add(MsnpRelation relation)
        {
            // A relation may belong to one container only. A non-null ContainerName marks it as
            // taken, and this method sets it at the end.
            if (relation.ContainerName != null)
                throw new InvalidOperationException("This relation has already been attached to an object.");

            // Worked example: a relation with Action Pass and Direction Both builds the modifier
            // action_pass' 'direction_both. The three-argument Add wraps it in quotes, sending add
            // <contact> <container> 'action_pass' 'direction_both'.
            Add(relation.ContactName, "action_" + relation.Action.ToString().ToLower() 
                                      + "' 'direction_" + relation.Direction.ToString().ToLower());

            // The relation is not put into myItems here. It is given the next free position, e.g.
            // 3 when three relations are loaded, and a later reload reassigns it from the XML
            // order.
            relation.SetIndex(myItems.Count);
            AttachHandlers(relation);
            relation.ContainerName = myContainer;
        }

        /// <summary>
        ///  Removes a relation from the container.
        /// </summary>
        /// <param name="relation">Relation to remove</param>

        public void Remove(MsnpRelation relation)
        {
            // Deletion is addressed by the relation's numeric Index, e.g. del <container> 2. The
            // relation is then detached from all four handler kinds but stays in myItems until the
            // next reload.
            Delete(relation.Index.ToString());

            relation.DetachObjectRegisterHandler();
            relation.DetachServerRequestHandler();
            relation.DetachObjectRequestHandler();
            relation.DetachObjectRenameHandler();
        }

        /// <summary>
        ///  Moves a relation from one index to another
        /// </summary>
        /// <param name="oldIndex">Current index of the relation</param>
        /// <param name="newIndex">Target index of the relation</param>
        
        public void MoveRelationTo(int oldIndex, int newIndex)
        {
            // Only the request is sent; local indexes change when a reload reassigns them.
            SendServerRequest(String.Format("move {0} {1} {2}", myContainer, oldIndex, newIndex));
        }

        public void Remove(int index)
        {
            // Sends the delete for the relation at that list position using its stored Index.
            // Unlike Remove(MsnpRelation), it leaves the relation's handlers attached.
            Delete(myItems[index].Index.ToString());
        }

        /// <summary>
        ///  Load the relation data from cached xml nodes.
        /// </summary>
        /// <param name="nodes">Relation elements to load</param>

        internal void LoadFromNodes(XmlNodeList nodes)
        {
            // toDelete starts as a pool of named relations that can be reused by uid. Whatever is
            // still in it after matching is stale and is cleaned up at the end.
            List<MsnpRelation> toDelete = new List<MsnpRelation>();
            
            foreach (MsnpRelation r in myItems)
            {
                // Relations without a Name cannot be matched to a uid, so they are cleaned up and
                // dropped at once.
                if (r.Name == null)
                {
                    r.Cleanup();
                    r.DetachServerRequestHandler();
                }
                else
                {
                    toDelete.Add(r);
                }
            }
            // A fresh list is built so that list order follows the node order exactly.
            myItems = new List<MsnpRelation>();
            
            for (int i = 0; i < nodes.Count; i++)
            {
                XmlElement el = (XmlElement)nodes[i];
                MsnpRelation relation = null;
                foreach (MsnpRelation r in toDelete)
                {
                    // Every node must carry a uid attribute; reading it when the attribute is
                    // absent throws.
                    if (r.Name == el.Attributes["uid"].Value)
                    {
                        relation = r;
                        break;
                    }
                }
                if (relation == null)
                {
                    // New relations get the collection's handlers before loading, while reused
                    // ones already carry theirs.
                    relation = new MsnpRelation(myContainer);

                    AttachHandlers(relation);

                    ((IHintLoadable)relation).LoadFromCachedXml(el);
                    // The node position becomes the index; for example, the third node gets index
                    // 2.
                    relation.SetIndex(i);

                    myItems.Add(relation);
                }
                else
                {
                    ((IHintLoadable)relation).LoadFromCachedXml(el);
                    relation.SetIndex(i);

                    myItems.Add(relation);

                    // Taking the match out of the pool keeps it from being cleaned up below.
                    toDelete.Remove(relation);
                }
            }

            if (toDelete.Count > 0)
            {
                foreach (MsnpRelation stale in toDelete)
                {
                    stale.Cleanup();
                    stale.DetachServerRequestHandler();
                }
            }

            IncrementVersion();
        }

        /// <summary>
        ///  Informs subobjects that a specific subobject has been renamed.
        /// </summary>
        /// <param name="oldName">Previous name of the object</param>
        /// <param name="newName">New name of the object</param>
        /// <returns>True if anything changed</returns>

        public override bool NotifyObjectRename(string oldName, string newName)
        {
            // The base result comes first; later checks only OR into it.
            bool hasChanges = base.NotifyObjectRename(oldName, newName);

            // The collection follows a rename of its own container, so later requests use the new
            // name.
            if (myContainer == oldName)
            {
                myContainer = newName;
                hasChanges = true;
            }

            foreach (MsnpRelation r in myItems)
            {
                // Every relation is notified, and |= keeps the loop from short-circuiting, so each
                // relation sees the rename.
                hasChanges |= r.NotifyObjectRename(oldName, newName);
            }

            return hasChanges;
        }

        /// <summary>
        ///  Allow intersection with top-level object.
        /// </summary>
        /// <param name="handler">Handler to attach</param>

        public override void AttachObjectRegisterHandler(ObjectRegisterHandler handler)
        {
            // Only relations present in the list at this moment receive the handler.
            base.AttachObjectRegisterHandler(handler);

            foreach (MsnpRelation r in myItems)
            {
                r.AttachObjectRegisterHandler(handler);
            }
        }

        /// <summary>
        ///  Attach the ServerRequestHandler
        /// </summary>
        /// <param name="handler">Handler to attach</param>

        public override void AttachServerRequestHandler(ServerRequestHandler handler)
        {
            // Nothing happens when the collection already counts as attached. Otherwise the
            // handler goes to the collection and to every current relation.
            if (!IsAttached)
            {
                base.AttachServerRequestHandler(handler);

                foreach (MsnpRelation r in myItems)
                {
                    r.AttachServerRequestHandler(handler);
                }
            }
        }

        public override void AttachObjectRequestHandler(ObjectRequestHandler handler)
        {
            base.AttachObjectRequestHandler(handler);

            foreach (MsnpRelation r in myItems)
            {
                r.AttachObjectRequestHandler(handler);
            }
        }

        void IHintLoadable.LoadFromCachedXml(XmlElement element)
        {
            // Unlike LoadFromNodes, this reload keeps the existing list and edits it in place.
            // Relations whose uid has no matching child are cleaned up now and removed after the
            // loop.
            List<MsnpRelation> toDelete = new List<MsnpRelation>();

            foreach (MsnpRelation r in myItems)
            {
                // The uid is spliced into an XPath query such as relation[@uid='x'], which matches
                // direct relation children only.
                if (element.SelectSingleNode("relation[@uid='" + r.Name + "']") == null)
                {
                    r.Cleanup();
                    r.DetachServerRequestHandler();
                    toDelete.Add(r);
                }
            }

            for (int i = 0; i < element.ChildNodes.Count; i++)
            {
                XmlElement relation = element.ChildNodes[i] as XmlElement;

                // Existing relations are matched by uid and reloaded in place. New ones receive
                // only the object request and server request handlers.
                MsnpRelation r = myItems.Find(delegate(MsnpRelation x)
                {
                    return (x.Name == relation.Attributes["uid"].Value);
                });

                if (r == null)
                {
                    r = new MsnpRelation(myContainer);
                    r.AttachObjectRequestHandler(ObjectRequest);
                    r.AttachServerRequestHandler(ServerRequest);
                    ((IHintLoadable)r).LoadFromCachedXml(relation);
                    // Index comes from the child position, while new relations are appended at the
                    // end of myItems, so a relation's Index need not equal its place in the list.
                    r.SetIndex(i);

                    myItems.Add(r);
                }
                else
                {
                    ((IHintLoadable)r).LoadFromCachedXml(relation);
                    r.SetIndex(i);
                }
            }
            // Stale relations are removed only after the loop, so the list is not changed while
            // Find is searching it.
            foreach (MsnpRelation r in toDelete)
                myItems.Remove(r);

            IncrementVersion();
        }

        IEnumerator<MsnpRelation> IEnumerable<MsnpRelation>.GetEnumerator()
        {
            return myItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return myItems.GetEnumerator();
        }

        protected override void AddLiteral(string literal)
        {
            // The literal forms quote the value, e.g. add 'x' <container>.
            SendServerRequest(String.Format("add '{0}' {1}", literal, myContainer));
        }

        protected override void DeleteLiteral(string literal)
        {
            // The format swaps its arguments, so the container comes before the quoted literal:
            // del <container> 'x'.
            SendServerRequest(String.Format("del {1} '{0}'", literal, myContainer));
        }

        protected override void Add(string literal)
        {
            SendServerRequest(String.Format("add {0} {1}", literal, myContainer));
        }

        protected override void Delete(string literal)
        {
            // Unquoted delete, e.g. del <container> 2 as sent by Remove.
            SendServerRequest(String.Format("del {1} {0}", literal, myContainer));
        }

        protected void Add(string literal, string modifier)
        {
            SendServerRequest(String.Format("add {0} {1} '{2}'", literal, myContainer, modifier));
        }
    }
}
