/*
 * Holds one value of the flags enum MsnpImBitmapType and converts it to and from text.
 */
using System;
using System.Collections.Generic;

namespace MilaRo.Plugins.Msnp {
    public class MsnpImBitmapData : IRelationObjectData {
        private MsnpImBitmapType myAcl;

        public MsnpImBitmapData() : this(null) { }
        /// <summary>
        /// Starts at Default; a non-null node must be named acl, and its text is parsed
        /// case-insensitively, so an unknown name throws from Enum.Parse.
        /// </summary>
        public MsnpImBitmapData(System.Xml.XmlElement Node) {
            this.ACL = MsnpImBitmapType.Default;

            if (Node != null) {
                if (Node.Name != "acl") {
                    throw new Exception("Not a valid imbitmap data");
                }

                string acl = Node.InnerText;
                this.ACL = (MsnpImBitmapType)Enum.Parse(typeof(MsnpImBitmapType), acl, true);
            }
        }

        public MsnpImBitmapType ACL {
            get {
                return myAcl;
            }
            set {
                myAcl = value;
            }
        }

        /// <summary>
        /// None and Default give an empty string; otherwise every member whose bits are all set in
        /// ACL is listed in lowercase, in Enum.GetValues order, and joined by commas.
        /// </summary>
        public override string ToString() {
            if (ACL == MsnpImBitmapType.None || ACL == MsnpImBitmapType.Default) {
                return String.Empty;
            }

            List<string> flags = new List<string>();
            foreach (MsnpImBitmapType flag in Enum.GetValues(typeof(MsnpImBitmapType))) {
                if (flag != MsnpImBitmapType.Default
                    && flag != MsnpImBitmapType.None
                    && (ACL & flag) == flag) {

                    flags.Add(flag.ToString().ToLower());
                }
            }

            return String.Join(",", flags.ToArray());
        }
    }
}
