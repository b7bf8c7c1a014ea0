/*
 * Keeps a relation of bitmap flags in which each set flag is handled as its own member. A combined
 * MsnpImBitmapData is rendered to comma-separated text and split, and every flag name other than
 * none or default is sent as a separate literal. While detached, each flag also gets its own local
 * entry holding single-flag data, parsed back case-insensitively. Nested bitmap objects are
 * registered and added by their string form as indirect entries.
 */
using System;
using System.Collections.Generic;

namespace MilaRo.Plugins.Msnp {
    public class MsnpImBitmap : MsnpRelationObject {
        public MsnpImBitmap() : base() { }
        public MsnpImBitmap(string name) : base(name) { }

        public override MsnpObjectTypes MsnpType {
            get {
                return MsnpObjectTypes.ImBitmap;
            }
        }

        /// <summary>
        /// Text naming two flags yields two literals and, while detached, two entries with one flag
        /// each; Enum.Parse throws if a name is not a member of MsnpImBitmapType.
        /// </summary>
        public void Add(MsnpImBitmapData data) {
            string raw = data.ToString();
            foreach (string flag in raw.Split(',')) {
                string name = flag.Trim();

                // The none and default names are compared case-insensitively and never become
                // literals or entries.
                if (name.ToLower() == "none" || name.ToLower() == "default") continue;

                AddLiteral(name);

                if (!IsAttached) {
                    MsnpRelationEntry relation = new MsnpRelationEntry();
                    MsnpImBitmapData bitmapData = new MsnpImBitmapData();
                    bitmapData.ACL = (MsnpImBitmapType)Enum.Parse(typeof(MsnpImBitmapType), name, true);
                    relation.Data = bitmapData;

                    myEntries.Add(relation);
                }
            }
        }

        /// <summary>
        /// Like Add, removes each flag separately: one literal and one local entry each.
        /// </summary>
        public void Remove(MsnpImBitmapData data) {
            foreach (string flag in data.ToString().Split(',')) {
                string name = flag.Trim();

                if (name == "" || name.ToLower() == "none" || name.ToLower() == "default") continue;

                DeleteLiteral(name);

                if (!IsAttached) {
                    MsnpImBitmapType acl = (MsnpImBitmapType)Enum.Parse(typeof(MsnpImBitmapType), name, true);
                    // Entries made by Add hold bitmap data and match on the ACL value; any other
                    // entry falls back to comparing its text with the flag name, and only the
                    // first match is removed.
                    MsnpRelationEntry relation =
                        myEntries.Find(delegate(MsnpRelationEntry item) {
                        if (item.Data is MsnpImBitmapData) {
                            return ((MsnpImBitmapData)item.Data).ACL == acl;
                        } else {
                            return item.Data.ToString() == name;
                        }
                    });

                    if (relation != null) {
                        myEntries.Remove(relation);
                    }
                }
            }
        }

        public void Add(MsnpImBitmap imbitmap) {
            SendObjectRegister(imbitmap);
            Add(imbitmap.ToString());
            if (!IsAttached) {
                MsnpRelationEntry relation = new MsnpRelationEntry();
                relation.Data = imbitmap;
                relation.Type = "indirect";
                myEntries.Add(relation);
            }
        }

        /// <summary>
        /// Finds the nested object by its string form, the same value the indirect entry stored by
        /// Add renders to.
        /// </summary>
        public void Remove(MsnpImBitmap imbitmap) {
            Delete(imbitmap.ToString());
            if (!IsAttached) {
                MsnpRelationEntry relation =
                    myEntries.Find(delegate(MsnpRelationEntry item) {
                    return item.Data != null && item.Data.ToString() == imbitmap.ToString();
                });

                if (relation != null) {
                    myEntries.Remove(relation);
                }
            }
        }

        protected override IRelationObjectData CreateDataInstance(System.Xml.XmlElement item) {
            return new MsnpImBitmapData(item.ChildNodes[0] as System.Xml.XmlElement);
        }
    }
}
