/*
 * Manages an expression relation whose members are tracked by their string form. Each add or
 * remove first sends the literal through the base class. For a nested expression it instead
 * registers the object and sends its string form. Only while the object is not attached does it
 * also edit the local entry list myEntries, so attached instances rely on the base-class calls
 * alone. Removals find the first entry whose data renders to the same string.
 */
using System;
using System.Collections.Generic;

namespace MilaRo.Plugins.Msnp {
    public class MsnpExpr : MsnpRelationObject {
        public MsnpExpr() : base() { }
        public MsnpExpr(string name) : base(name) { }

        public override MsnpObjectTypes MsnpType {
            get {
                return MsnpObjectTypes.Expr;
            }
        }

        /// <summary>
        /// Builds entry data from the first child node of the stored element; the as-cast yields
        /// null when that child is not an element.
        /// </summary>
        protected override IRelationObjectData CreateDataInstance(System.Xml.XmlElement item) {
            return new MsnpExprData(item.ChildNodes[0] as System.Xml.XmlElement);
        }

        public void Add(MsnpExprData expr) {
            AddLiteral(expr.ToString());
            if (!IsAttached) {
                MsnpRelationEntry relation = new MsnpRelationEntry();
                relation.Data = expr;
                myEntries.Add(relation);
            }
        }

        public void Remove(MsnpExprData expr) {
            DeleteLiteral(expr.ToString());
            if (!IsAttached) {
                MsnpRelationEntry relation =
                    myEntries.Find(delegate(MsnpRelationEntry item) {
                    return item.Data != null && item.Data.ToString() == expr.ToString();
                });

                if (relation != null) {
                    myEntries.Remove(relation);
                }
            }
        }

        /// <summary>
        /// A nested expression is registered before it is added by its string form, and its local
        /// entry is marked indirect, unlike the entries made for literal data.
        /// </summary>
        public void Add(MsnpExpr expr) {
            SendObjectRegister(expr);
            Add(expr.ToString());
            if (!IsAttached) {
                MsnpRelationEntry relation = new MsnpRelationEntry();
                relation.Data = expr;
                relation.Type = "indirect";
                myEntries.Add(relation);
            }
        }

        public void Remove(MsnpExpr expr) {
            Delete(expr.ToString());
            if (!IsAttached) {
                MsnpRelationEntry relation =
                    myEntries.Find(delegate(MsnpRelationEntry item) {
                    return item.Data != null && item.Data.ToString() == expr.ToString();
                });

                if (relation != null) {
                    myEntries.Remove(relation);
                }
            }
        }

        /// <summary>
        /// Reads the literal from the local list even when attached, so the index must lie within
        /// myEntries, or the list indexer throws.
        /// </summary>
        public void Remove(int index) {
            DeleteLiteral(myEntries[index].Data.ToString());
            if (!IsAttached) {
                myEntries.RemoveAt(index);
            }
        }

        /// <summary>
        /// Matches the raw text against each entry's string form and removes only the first hit.
        /// </summary>
        public void Remove(string data) {
            DeleteLiteral(data);
            if (!IsAttached) {
                MsnpRelationEntry relation =
                    myEntries.Find(delegate(MsnpRelationEntry item) {
                    return item.Data != null && item.Data.ToString() == data;
                });

                if (relation != null) {
                    myEntries.Remove(relation);
                }
            }
        }
    }
}
