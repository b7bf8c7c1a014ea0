/*
 * Represents a person record held on a server. LoadAttributes fills the local fields from a
 * serialized person element, and each property setter sends a modify command through PersonModify,
 * changing the field only in the response handler. When the object is not attached, PersonModify
 * runs that handler at once, so detached edits apply locally. The person also owns a lazily
 * created relation collection that receives the same handlers, lists of supers and
 * back-references, and a cache of aggregated statistics fetched by a serialize request, with any
 * open transaction committed before that request and reopened after it.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace MilaRo.Plugins.Msnp {
    public class MsnpPerson : MsnpObjectBase, IHintLoadable, IRelationContainer {
        /// <summary>
        /// Raw numeric type taken from the type attribute; PersonType maps it.
        /// </summary>
        private int myPersonType;
        private string myHandle;
        private string myFriendly;
        /// <summary>
        /// Null until LoadAttributes or Relations creates it.
        /// </summary>
        private MsnpRelationCollection myRelationList;
        private string myPsm;
        private string myPmm;
        /// <summary>
        /// Flag settings such as this one are stored as 0 or 1 and exposed as bools.
        /// </summary>
        private int myFixedFriendly;
        private string myFixedPrivacy;
        private int myNoWarnings;
        private string myFixedState;
        private int myDisabled;
        private int myBountiesLife;
        private int myBountiesInitial;
        private int myBountiesLifeCurrent;
        private int myBountiesCurrent;
        private string myUsername;
        private string myNetworkSource;
        private string myAutoReply;
        private int myNoLogs;
        private int myRisk;
        /// <summary>
        /// Last statistics element loaded; ZeroStats clears it.
        /// </summary>
        private StatisticsData myStatistics;
        /// <summary>
        /// Super names without duplicates, filled by LoadAttributes and, while detached, by
        /// AddSuper.
        /// </summary>
        private List<string> mySupers;
        /// <summary>
        /// Texts of reference children of back-references, rebuilt on each load.
        /// </summary>
        private List<string> myBackreferences;
        /// <summary>
        /// Keyed by person name plus time range; created on first use in GetAggregatedData.
        /// </summary>
        private Dictionary<string, StatisticsData> myStatisticsCache;

        public MsnpPerson() : this(null) { }
        /// <summary>
        /// The lists are created here so LoadAttributes can clear them; the relation list and
        /// statistics stay null until loaded.
        /// </summary>
        public MsnpPerson(string name) : base(name) {
            myRelationList = null;
            mySupers = new List<string>();
            myBackreferences = new List<string>();
            myStatistics = null;
        }

        /// <summary>
        /// Goes through the Handle setter, which stores the value with no request when the object
        /// is detached.
        /// </summary>
        public MsnpPerson(string name, string handle)
            : this(name) {
            Handle = handle;
        }

        public override MsnpObjectTypes MsnpType {
            get {
                return MsnpObjectTypes.Person;
            }
        }

        /// <summary>
        /// Base attributes load first, then any element not named person throws. Missing children
        /// become empty strings or 0, and present numeric ones go through int.Parse, which throws
        /// on non-numeric text.
        /// </summary>
        protected override void LoadAttributes(XmlElement element) {
            base.LoadAttributes(element);
            if (element.Name != "person") {
                throw new Exception("Invalid serialization data.");
            }

            // The name attribute must exist; without it the indexer returns null and reading Value
            // throws.
            myName = element.Attributes["name"].Value;

            if (element.Attributes["type"] != null) {
                myPersonType = int.Parse(element.Attributes["type"].Value);
            }

            if (element["description"] != null) {
                myDescription = element["description"].InnerText;
            } else {
                myDescription = "";
            }

            if (element["handle"] != null) {
                myHandle = element["handle"].InnerText;
            } else {
                myHandle = "";
            }

            if (element["friendly"] != null) {
                myFriendly = element["friendly"].InnerText;
            } else {
                myFriendly = "";
            }

            if (element.SelectSingleNode("attribute[@type='psm']") != null) {
                // For psm and pmm, %20 in the stored text is turned back into spaces.
                myPsm = element.SelectSingleNode("attribute[@type='psm']").InnerText.Replace("%20", " ");
            } else {
                myPsm = "";
            }

            if (element.SelectSingleNode("attribute[@type='pmm']") != null) {
                myPmm = element.SelectSingleNode("attribute[@type='pmm']").InnerText.Replace("%20", " ");
            } else {
                myPmm = "";
            }

            if (element.SelectSingleNode("attribute[@type='fixed_friendly']") != null) {
                myFixedFriendly = int.Parse(element.SelectSingleNode("attribute[@type='fixed_friendly']").InnerText);
            } else {
                myFixedFriendly = 0;
            }

            if (element.SelectSingleNode("attribute[@type='fixed_privacy']") != null) {
                myFixedPrivacy = element.SelectSingleNode("attribute[@type='fixed_privacy']").InnerText;
            } else {
                myFixedPrivacy = "";
            }

            if (element.SelectSingleNode("attribute[@type='no_warnings']") != null) {
                myNoWarnings = int.Parse(element.SelectSingleNode("attribute[@type='no_warnings']").InnerText);
            } else {
                myNoWarnings = 0;
            }

            if (element.SelectSingleNode("attribute[@type='fixed_state']") != null) {
                myFixedState = element.SelectSingleNode("attribute[@type='fixed_state']").InnerText;
            } else {
                myFixedState = "";
            }

            if (element.SelectSingleNode("attribute[@type='disabled']") != null) {
                myDisabled = int.Parse(element.SelectSingleNode("attribute[@type='disabled']").InnerText);
            } else {
                myDisabled = 0;
            }

            if (element.SelectSingleNode("attribute[@type='bounties_life']") != null) {
                myBountiesLife = int.Parse(element.SelectSingleNode("attribute[@type='bounties_life']").InnerText);
            } else {
                myBountiesLife = 0;
            }

            if (element.SelectSingleNode("attribute[@type='bounties_initial']") != null) {
                myBountiesInitial = int.Parse(element.SelectSingleNode("attribute[@type='bounties_initial']").InnerText);
            } else {
                myBountiesInitial = 0;
            }

            if (element.SelectSingleNode("attribute[@type='bounties_lifecur']") != null) {
                myBountiesLifeCurrent = int.Parse(element.SelectSingleNode("attribute[@type='bounties_lifecur']").InnerText);
            } else {
                myBountiesLifeCurrent = 0;
            }

            if (element.SelectSingleNode("attribute[@type='bounties_current']") != null) {
                myBountiesCurrent = int.Parse(element.SelectSingleNode("attribute[@type='bounties_current']").InnerText);
            } else {
                myBountiesCurrent = 0;
            }

            if (element.SelectSingleNode("attribute[@type='username']") != null) {
                myUsername = element.SelectSingleNode("attribute[@type='username']").InnerText;
            } else {
                myUsername = "";
            }

            if (element.SelectSingleNode("attribute[@type='network_source']") != null) {
                myNetworkSource = element.SelectSingleNode("attribute[@type='network_source']").InnerText;
            } else {
                myNetworkSource = "";
            }

            if (element.SelectSingleNode("attribute[@type='auto_reply']") != null) {
                myAutoReply = element.SelectSingleNode("attribute[@type='auto_reply']").InnerText;
            } else {
                myAutoReply = "";
            }

            if (element.SelectSingleNode("attribute[@type='no_logs']") != null) {
                myNoLogs = int.Parse(element.SelectSingleNode("attribute[@type='no_logs']").InnerText);
            } else {
                myNoLogs = 0;
            }

            if (element.SelectSingleNode("attribute[@type='risk']") != null) {
                myRisk = int.Parse(element.SelectSingleNode("attribute[@type='risk']").InnerText);
            } else {
                myRisk = 0;
            }

            // GetElementsByTagName matches super elements at any depth, and each name is kept only
            // once.
            mySupers.Clear();
            foreach (XmlElement super in element.GetElementsByTagName("super")) {
                if (!mySupers.Contains(super.InnerText)) {
                    mySupers.Add(super.InnerText);
                }
            }

            // A new collection gets its handlers before it loads; if the XML has no relation-list,
            // an existing collection is reloaded from an empty element so its old relations are
            // cleared.
            XmlElement reltag = element["relation-list"];
            if (reltag != null) {
                if (myRelationList == null) {
                    myRelationList = new MsnpRelationCollection(myName);
                    AttachHandlers(myRelationList);
                }
                ((IHintLoadable)myRelationList).LoadFromCachedXml(reltag);
            } else if (myRelationList != null) {
                ((IHintLoadable)myRelationList).LoadFromCachedXml(element.OwnerDocument.CreateElement("relation-list"));
            }

            // add back references
            myBackreferences.Clear();
            XmlElement backrefs = element["back-references"];
            if (backrefs != null) {
                // Only direct children named reference count, each text kept once.
                for (int i = 0; i < backrefs.ChildNodes.Count; i++) {
                    if (backrefs.ChildNodes[i].Name == "reference" &&
                        !myBackreferences.Contains(backrefs.ChildNodes[i].InnerText)) {

                        myBackreferences.Add(backrefs.ChildNodes[i].InnerText);
                    }
                }
            }

            // Stats handling
            XmlElement statsNode = element["statistics"];
            // Without a statistics node, the previously loaded statistics stay in place.
            if (statsNode != null) {
                myStatistics = new StatisticsData(statsNode);
            }
        }

        /// <summary>
        /// The handler is passed on to the relation list when one exists; a list created later gets
        /// handlers through AttachHandlers.
        /// </summary>
        public override void AttachObjectRegisterHandler(ObjectRegisterHandler handler) {
            base.AttachObjectRegisterHandler(handler);
            if (myRelationList != null) {
                myRelationList.AttachObjectRegisterHandler(handler);
            }
        }

        /// <summary>
        /// When already attached, the call does nothing, for the person and for its relation list.
        /// </summary>
        public override void AttachServerRequestHandler(ServerRequestHandler handler) {
            if (!IsAttached) {
                base.AttachServerRequestHandler(handler);

                if (myRelationList != null) {
                    myRelationList.AttachServerRequestHandler(handler);
                }
            }
        }

        public override void AttachObjectRequestHandler(ObjectRequestHandler handler) {
            base.AttachObjectRequestHandler(handler);
            if (myRelationList != null) {
                myRelationList.AttachObjectRequestHandler(handler);
            }
        }

        public MsnpRelationCollection Relations {
            get {
                // A missing collection, or one that reports not attached, is replaced by a new one
                // named after the person with handlers attached; whatever the old one held is
                // dropped.
                if (myRelationList == null || !myRelationList.IsAttached) {
                    myRelationList = new MsnpRelationCollection(myName);
                    AttachHandlers(myRelationList);
                }
                return myRelationList;
            }
        }

        private void PersonModify(string attrib, string value, ServerResponseHandler handler) {
            // The doubled braces leave a literal {0} in the command, the same placeholder
            // GetAggregatedData passes to SendServerRequest, so myName is not inserted here;
            // attrib risk with value 3 gives modify {0} risk: 3. Detached objects get the handler
            // called at once with arguments built from null, so the setter's field update happens
            // immediately.
            SendServerRequest(string.Format("modify {{0}} {1}: {2}", myName, attrib, value), handler);
            if (!IsAttached) {
                handler(this, new ServerRequestArgs(null));
            }
        }

        private void PersonModify(string attrib, int value, ServerResponseHandler handler) {
            PersonModify(attrib, value.ToString(), handler);
        }

        private void PersonModify(string attrib, string value, char quote, ServerResponseHandler handler) {
            // Puts the quote character on both sides: quote ' with value ab gives 'ab'.
            string quoted = string.Format("{0}{1}{0}", quote, value);

            PersonModify(attrib, quoted, handler);
        }

        public MsnpPersonTypes PersonType {
            get {
                // Values 1, 2 and 3 map to Profile, Contact and User; any other value, including
                // the initial 0 when no type attribute was loaded, is Unknown.
                switch (myPersonType) {
                    case 1:
                        return MsnpPersonTypes.Profile;
                    case 2:
                        return MsnpPersonTypes.Contact;
                    case 3:
                        return MsnpPersonTypes.User;
                    default:
                        return MsnpPersonTypes.Unknown;
                }
            }
        }

        #region properties
        public string Friendly {
            // Spaces are sent as %20 and decoded again on read; a null value is sent as empty
            // quotes but stored as null, which the getter returns unchanged.
            get { return (myFriendly != null) ? myFriendly.Replace("%20", " ") : null; }
            set {
                PersonModify("friendly", "\"" + ((value != null) ? value.Replace(" ", "%20") : "") + "\"", delegate {
                    myFriendly = value;
                });
            }
        }

        public string Handle {
            get { return myHandle; }
            set {
                // While detached, the handle is set with no request at all.
                if (IsAttached) {
                    PersonModify("handle", "\"" + value + "\"", delegate {
                        myHandle = value;
                    });
                } else {
                    myHandle = value;
                }
            }
        }

        public string PSM {
            get { return myPsm; }
            set {
                // The value is quoted as given; a null value yields empty quotes in the command,
                // but null is what gets stored.
                PersonModify("psm", "\"" + value + "\"", delegate {
                    myPsm = value;
                });
            }
        }

        public string PMM {
            get { return myPmm; }
            set {
                PersonModify("pmm", "\"" + value + "\"", delegate {
                    myPmm = value;
                });
            }
        }

        public bool FixedFriendly {
            get { return myFixedFriendly != 0; }
            set {
                // Bool settings travel as 1 or 0 and are stored as the same ints.
                PersonModify("fixed_friendly", value ? "1" : "0", delegate {
                    myFixedFriendly = (value ? 1 : 0);
                });
            }
        }

        public string FixedPrivacy {
            get { return myFixedPrivacy; }
            set {
                PersonModify("fixed_privacy", "\"" + ((value != null) ? value : "") + "\"", delegate {
                    myFixedPrivacy = value;
                });
            }
        }

        public bool NoWarnings {
            get { return myNoWarnings != 0; }
            set {
                PersonModify("no_warnings", value ? "1" : "0", delegate {
                    myNoWarnings = (value ? 1 : 0);
                });
            }
        }

        public string FixedState {
            get { return myFixedState; }
            set {
                PersonModify("fixed_state", "\"" + ((value != null) ? value : "") + "\"", delegate {
                    myFixedState = value;
                });
            }
        }

        public bool Disabled {
            get { return myDisabled != 0; }
            set {
                PersonModify("disabled", value ? "1" : "0", delegate {
                    myDisabled = (value ? 1 : 0);
                });
            }
        }

        public int BountiesLife {
            get { return myBountiesLife; }
            set {
                // Numeric settings go through the int overload, which sends the decimal text
                // without quotes.
                PersonModify("bounties_life", value, delegate {
                    myBountiesLife = value;
                });
            }
        }

        public int BountiesInitial {
            get { return myBountiesInitial; }
            set {
                PersonModify("bounties_initial", value, delegate {
                    myBountiesInitial = value;
                });
            }
        }

        public int BountiesLifeCurrent {
            get { return myBountiesLifeCurrent; }
            set {
                PersonModify("bounties_lifecur", value, delegate {
                    myBountiesLifeCurrent = value;
                });
            }
        }

        public int BountiesCurrent {
            get { return myBountiesCurrent; }
            set {
                PersonModify("bounties_current", value, delegate {
                    myBountiesCurrent = value;
                });
            }
        }

        public string Username {
            get { return myUsername; }
            set {
                PersonModify("username", "\"" + ((value != null) ? value : "") + "\"", delegate {
                    myUsername = value;
                });
            }
        }

        public string NetworkSource {
            get { return myNetworkSource; }
            set {
                PersonModify("network_source", "\"" + ((value != null) ? value : "") + "\"", delegate {
                    myNetworkSource = value;
                });
            }
        }

        public string AutoReply {
            get { return myAutoReply; }
            set {
                PersonModify("auto_reply", "\"" + ((value != null) ? value : "") + "\"", delegate {
                    myAutoReply = value;
                });
            }
        }

        public bool NoLogs {
            get { return myNoLogs != 0; }
            set {
                PersonModify("no_logs", value ? "1" : "0", delegate {
                    myNoLogs = (value ? 1 : 0);
                });
            }
        }

        public int Risk {
            get { return myRisk; }
            set {
                PersonModify("risk", value, delegate {
                    myRisk = value;
                });
            }
        }

        public void ZeroStats() {
            // Sends zero_stats 1, and the handler drops the loaded statistics, which stay null
            // until a load brings a statistics node.
            PersonModify("zero_stats", 1, delegate {
                myStatistics = null;
            });
        }

        /// <summary>
        /// Both return new arrays, so callers cannot change the internal lists through them.
        /// </summary>
        public string[] Supers {
            get { return mySupers.ToArray(); }
        }

        public string[] BackReferences {
            get { return myBackreferences.ToArray(); }
        }

        #endregion

        public void AddSuper(string super) {
            // Add is the base call; the local list changes only while detached, and a name already
            // present is not added twice.
            Add(super);
            if (!IsAttached && !mySupers.Contains(super)) mySupers.Add(super);
        }
        public void AddSuper(MsnpPerson super) {
            AddSuper(super.Name);
        }

        public void RemoveSuper(string super) {
            // Delete is the base call; while detached the name is also dropped from the local
            // list.
            Delete(super);
            if (!IsAttached && mySupers.Contains(super)) mySupers.Remove(super);
        }
        public void RemoveSuper(MsnpPerson super) {
            RemoveSuper(super.Name);
        }

		#region IHintLoadable Members

		/// <summary>
		/// Reloads from cached XML take the same LoadAttributes path as normal loading.
		/// </summary>
		void IHintLoadable.LoadFromCachedXml(XmlElement element) {
			LoadAttributes(element);
		}

		#endregion

        /// <summary>
        /// Renames matching supers in place and reports a change if the base or any super changed;
        /// back-references are left as they are.
        /// </summary>
        public override bool NotifyObjectRename(string oldName, string newName) {
            bool modified = base.NotifyObjectRename(oldName, newName);
            for (int i = 0; i < mySupers.Count; i++) {
                if (mySupers[i] == oldName) {
                    mySupers[i] = newName;
                    modified = true;
                }
            }

            return modified;
        }

        public StatisticsData GetAggregatedData(DateTime tsStart, DateTime tsEnd) {
            // A person named p with a start whose timestamp is 100 and no end gives the key
            // p-100:, and with neither bound the key is p-:.
            if (myStatisticsCache == null) myStatisticsCache = new Dictionary<string, StatisticsData>();

            string range = "";
            if (tsStart != DateTime.MinValue) {
                range = Statistics.ConvertToUnixTimestamp(tsStart).ToString();
            }
            range += ":";
            if (tsEnd != DateTime.MinValue) {
                range += Statistics.ConvertToUnixTimestamp(tsEnd).ToString();
            }

            string key = this.Name + "-" + range;

            // A cached result is returned without a request or any change to the transaction.
            if (myStatisticsCache.ContainsKey(key)) {
                return myStatisticsCache[key];
            }

            // A transaction in progress is committed first, and a new one is begun once the
            // request call returns.
            bool inTransaction = InTransaction;
            if (inTransaction) CommitTransaction();

            StatisticsData data = new StatisticsData();

            // Persisted statistics are added when the response has them; the live statistics
            // element is added as well only when no end time was given.
            SendServerRequest("serialize {0} with-statistics 0 " + range + " 1", delegate(object sender, ServerRequestArgs e) {
                // return statistics data
                if (e.Response.Document.DocumentElement["statistics"] != null) {
                    if (e.Response.Document.DocumentElement["statistics"]["persisted-statistics"] != null) {
                        data.Add(new StatisticsData(e.Response.Document.DocumentElement["statistics"]["persisted-statistics"]));
                    }
                    if (tsEnd == DateTime.MinValue) {
                        data.Add(new StatisticsData(e.Response.Document.DocumentElement["statistics"]));
                    }
                }
            }, true);

            if (inTransaction) BeginTransaction();

            if (tsStart != DateTime.MinValue && tsEnd < DateTime.MinValue) {
                myStatisticsCache[key] = data;
            }
            return data;
        }
    }
}
