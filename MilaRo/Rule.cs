/*
 * Mirrors one firewall rule held by the server, identified by its index, where an index of -1
 * marks a rule that exists only on the client. Property setters turn each change into a "rule
 * modify" command through RuleModify and assign the backing field in the callback handed to the
 * request. On a local rule that callback is invoked at once with null arguments, so the value is
 * stored without contacting the server. Server state arrives through GetInstance, which sends
 * "rule serialize" and passes the reply to LoadAttributes, the same parser used for cached XML.
 * Changing RuleIndex or Name moves the rule on the server and renames it with the object manager.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo
{
    /// <summary>
    /// Represents a TCP firewall Rule.
    /// </summary>
    public class Rule : MilaRoObjectBase, IHintLoadable
    {
        /// <summary>
        /// Server position of the rule; -1 means not yet on the server, which makes Name return
        /// null, the RuleIndex setter refuse changes and RuleModify skip the request.
        /// </summary>
        private int myRuleIndex;
        private RuleActions myRuleAction;
        private RuleModifiers myRuleModifier;
        private string mySourceAddress;
        private string mySourcePort;
        private string myDestinationAddress;
        private string myDestinationPort;
        private string myPlugin;

        /// <summary>
        /// Initializes Rule class default state.
        /// </summary>
        public Rule()
        {
            // Action and modifier are left at their enum defaults here, as in the index
            // constructor.
            myRuleIndex = -1;
            mySourceAddress = null;
            mySourcePort = null;
            myDestinationAddress = null;
            myDestinationPort = null;
            myPlugin = null;
        }

        /// <summary>
        /// Initializes the Rule class with the rule index (Read index from server).
        /// </summary>
        /// <param name="index">Index of rule.</param>
        public Rule(int index)
        {
            myRuleIndex = index;
            mySourceAddress = null;
            mySourcePort = null;
            myDestinationAddress = null;
            myDestinationPort = null;
            myPlugin = null;
        }

        /// <summary>
        /// Creates a rule with the specified parameters.  A rule created directly through this method
        /// does not have an associated server index.
        /// </summary>
        /// <param name="action">Rule action.</param>
        /// <param name="modifier">Rule modifier.</param>
        /// <param name="sourceAddress">Source IP Addr.</param>
        /// <param name="sourcePort">Source IP Port.</param>
        /// <param name="destinationAddress">Destination IP Addr.</param>
        /// <param name="destinationPort">Destination IP Port.</param>
        /// <param name="plugin">Plugin name (if rule is a plug rule).</param>
        public Rule(RuleActions action, RuleModifiers modifier,
            string sourceAddress, string sourcePort,
            string destinationAddress, string destinationPort,
            string plugin)
        {
            // Always -1, so setters called afterwards only store values locally; an index can be
            // given later through SetIndex or by LoadAttributes reading an index attribute.
            this.myRuleIndex = -1;
            this.myRuleModifier = modifier;
            this.myRuleAction = action;
            this.mySourceAddress = sourceAddress;
            this.mySourcePort = sourcePort;
            this.myDestinationAddress = destinationAddress;
            this.myDestinationPort = destinationPort;
            this.myPlugin = plugin;
        }

        /// <summary>
        /// Filled from the required uid attribute by LoadAttributes; stays null on a rule built
        /// locally unless set through the internal setter.
        /// </summary>
        private string myUid;
        public string Uid
        {
            get { return myUid; }
            internal set { myUid = value; }
        }

        /// <summary>
        /// Read/Write Rule Name (RuleIndex).
        /// </summary>
        public override string Name
        {
            // Index 4 yields "rule4"; a local rule has no name.
            get { return (myRuleIndex == -1 ? (null) : (String.Format("rule{0}", myRuleIndex))); }
            set 
            {
                try
                {
                    // Every "rule" substring is removed before parsing, so "rule9" moves the rule
                    // to index 9 through the RuleIndex setter. A null or non-numeric name, and a
                    // local rule whose RuleIndex setter throws NotSupportedException, all end up
                    // in the catch below.
                    this.RuleIndex = Int32.Parse(value.Replace("rule", ""));
                }
                catch(Exception ex)
                {
                    // Whatever failed, the parse or the move, is reported as an ArgumentException
                    // carrying the original exception as inner exception.
                    throw (new ArgumentException("Invalid rule name.", "name", ex));
                }
            }
        }

        /// <summary>
        /// Read/Write Rule Description.
        /// </summary>
        public override string Description
        {
            get { return base.Description; }
            set
            {
                // Stored at once only when no description exists yet; otherwise the field changes
                // only through the callback below.
                if (myDescription == null)
                    myDescription = value;

                // The description is sent quoted. On a rule that exists only locally, RuleModify
                // stores it without a request.
                RuleModify("description", QuoteArgument(value),
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myDescription = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Rule index (ID).
        /// </summary>
        public int RuleIndex
        {
            get { return myRuleIndex; }
            set 
            {
                if (myRuleIndex == -1)
                    throw new NotSupportedException();

                // Moving the rule at index 3 to 7 sends "rule move 3 7".
                SendServerRequest(string.Format("rule move {0} {1}", myRuleIndex, value),
                    delegate(object sender, ServerRequestArgs e)
                    {
                        // Update rule name in object manager
                        SendObjectRename("rule" + myRuleIndex, "rule" + value, this);

                        // Must come after the rename, which builds the old name from the not yet
                        // updated index, e.g. "rule3" renamed to "rule7".
                        myRuleIndex = value;
                    }, true);
            }
        }

        /// <summary>
        /// Read/Write Rule Action.
        /// </summary>
        public RuleActions Action
        {
            get { return myRuleAction; }
            set
            {
                // A Plug action is stored without a request; the Plugin setter sends the plug
                // command that carries the plugin name.
                if (value == RuleActions.Plug)
                {
                    myRuleAction = value;
                    return;
                }

                // The property name is empty, so for index 3 the command is "rule modify 3"
                // followed by two spaces and the lowercased action name.
                RuleModify("", value.ToString().ToLower(),
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myRuleAction = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Rule Modifiers.
        /// </summary>
        public RuleModifiers Modifiers
        {
            get { return myRuleModifier; }
            set
            {
                // Local new rule, hasn't been script created
                if (myRuleIndex == -1)
                {
                    myRuleModifier = value;
                    return;
                }

                List<string> modifiers = new List<string>();
                Array modTypes = Enum.GetValues(typeof(RuleModifiers));

                // The whole modifier set is sent each time: every flag except None is listed,
                // either by its lowercased name when set in value or by a negative keyword when
                // clear.
                foreach (RuleModifiers modifier in modTypes)
                {
                    if (modifier != RuleModifiers.None)
                    {
                        if ((value & modifier) == modifier)
                        {
                            modifiers.Add(modifier.ToString().ToLower());
                        }
                        else
                        {
                            // A clear Tracking_Multishot is sent as "tracking_oneshot"; any other
                            // clear flag is sent as "no_tracking_related".
                            if (modifier == RuleModifiers.Tracking_Multishot)
                                modifiers.Add("tracking_oneshot");
                            else
                                modifiers.Add("no_tracking_related");
                        }
                    }
                }
                // Keywords are joined with single spaces and sent with an empty property name, as
                // Action does.
                string modstring = String.Join(" ", modifiers.ToArray());
                RuleModify("", modstring,
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myRuleModifier = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Rule Filter Source IP.
        /// </summary>
        public string SourceAddress
        {
            get
            {
                // A null field reads back as the literal string "None", so a caller cannot tell an
                // unset value from one set to "None"; the other address, port and plugin getters
                // behave the same way.
                if (mySourceAddress == null)
                    return "None";
                return mySourceAddress;
            }
            set 
            {
                RuleModify("source-address", value,
                    delegate(object sender, ServerRequestArgs e)
                    {
                        mySourceAddress = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Rule Filter Source Port.
        /// </summary>
        public string SourcePort 
        {
            get
            {
                if (mySourcePort == null)
                    return "None";
                return mySourcePort;
            }
            set 
            {
                RuleModify("source-port", value,
                    delegate(object sender, ServerRequestArgs e)
                    {
                        mySourcePort = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Rule Filter Destination IP.
        /// </summary>
        public string DestinationAddress
        {
            get
            {
                if (myDestinationAddress == null)
                    return "None";
                return myDestinationAddress;
            }
            set 
            {
                RuleModify("destination-address", value,
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myDestinationAddress = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Rule Filter Destination Port.
        /// </summary>
        public string DestinationPort 
        {
            get
            {
                if (myDestinationPort == null)
                    return "None";
                return myDestinationPort;
            }
            set 
            {
                RuleModify("destination-port", value,
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myDestinationPort = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Rule Plugin Name.
        /// </summary>
        public string Plugin 
        {
            get
            {
                if (myPlugin == null)
                    return "None";
                return myPlugin;
            }
            set 
            {
                // Null or empty names are ignored silently, so the plugin cannot be cleared
                // through this setter.
                if (value == null || value == "")
                    return;

                // A local rule becomes a plug rule with no request.
                if (myRuleIndex == -1)
                {
                    myPlugin = value;
                    this.myRuleAction = RuleActions.Plug;
                    return;
                }

                // Only marks the action locally, since the Action setter sends nothing for Plug;
                // the server learns of the change from the plug command below.
                this.Action = RuleActions.Plug;
                
                RuleModify("plug", value,
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myPlugin = value;
                    });
            }
        }

        protected internal override void GetInstance(string name)
        {
            // "rule12" becomes index 12; a name without digits throws FormatException from
            // Int32.Parse.
            GetInstance(Int32.Parse(name.Replace("rule", "")));
        }

        /// <summary>
        /// Read rule info from server.
        /// </summary>
        /// <param name="index">Rule index.</param>
        internal void GetInstance(int index)
        {
            // The index is assigned in the callback before LoadAttributes, which overwrites it
            // again if the reply carries an index attribute.
            SendServerRequest(string.Format("rule serialize {0}", index),
                delegate(object sender, ServerRequestArgs e)
                {
                    myRuleIndex = index;
                    LoadAttributes(e.Response.Document.DocumentElement);
                });
        }

        /// <summary>
        /// Assigns the index without any server request, unlike the RuleIndex setter, which moves
        /// the rule.
        /// </summary>
        internal void SetIndex(int index)
        {
            myRuleIndex = index;
        }

        /// <summary>
        /// See MilaRoObjectBase.LoadAttributes()
        /// </summary>
        /// <param name="element">Element of the entity.</param>
        protected override void LoadAttributes(XmlElement element)
        {
            base.LoadAttributes(element);

            // Both action and uid are required; a reply missing either throws before any field of
            // this class changes.
            if (element.Attributes["action"] == null)
                throw (new Exception("Invalid serialization info."));

            if (element.Attributes["uid"] == null)
                throw (new Exception("Invalid serialization info."));

            // Fields whose elements are absent keep their previous values; only action and
            // modifiers are always reassigned.
            if (element.Attributes["index"] != null)
            {
                myRuleIndex = Int32.Parse(element.Attributes["index"].Value);
            }

            if (element["description"] != null)
                myDescription = element["description"].InnerText;

            if (element.Attributes["uid"] != null)
            {
                myUid = element.Attributes["uid"].Value;
            }

            if (element["source-address"] != null)
                mySourceAddress = element["source-address"].InnerText;

            if (element["source-port"] != null)
                mySourcePort = element["source-port"].InnerText;

            if (element["destination-address"] != null)
                myDestinationAddress = element["destination-address"].InnerText;

            if (element["destination-port"] != null)
                myDestinationPort = element["destination-port"].InnerText;

            // Parsed case-insensitively; an unrecognised action becomes RuleActions.Unknown
            // instead of failing the load.
            try
            {
                myRuleAction = (RuleActions)Enum.Parse(typeof(RuleActions), element.Attributes["action"].Value, true);
            }
            catch
            {
                myRuleAction = RuleActions.Unknown;
            }

            // plug rule plugin attribute
            if (myRuleAction == RuleActions.Plug && element.Attributes["data"] != null)
            {
                myPlugin = element.Attributes["data"].Value;
            }

            // Reset first so that reloading replaces the modifier flags rather than adding to the
            // old ones.
            myRuleModifier = RuleModifiers.None;

            if (element["property-list"] != null && element["property-list"].ChildNodes.Count > 0)
            {
                foreach (XmlElement elem in element["property-list"].ChildNodes)
                {
                    try
                    {
                        // Each child names one flag, which is OR-ed in; names that do not parse
                        // are skipped.
                        myRuleModifier |= (RuleModifiers)Enum.Parse(typeof(RuleModifiers), elem.InnerText, true);
                    }
                    catch 
                    { 
                    }
                }
            }
        }

        // Handles writing changes to the server.  Only works for changes which
        // use the "rule modify" command.
        protected void RuleModify(string name, string value)
        {
            // On a local rule nothing is sent and the value is dropped, since this overload has no
            // callback to store it.
            if (myRuleIndex != -1)
            {
                SendServerRequest(string.Format("rule modify {0} {1} {2}", myRuleIndex, name, value));
            }
        }

        // Same as above
        protected void RuleModify(string name, string value, ServerResponseHandler handler)
        {
            if (myRuleIndex != -1)
            {
                SendServerRequest(string.Format("rule modify {0} {1} {2}", myRuleIndex, name, value), handler);
            }
            else
            {
                // A local rule runs the callback synchronously with null event arguments, so
                // callbacks must not read e.
                handler(this, null);
            }
        }

        /// <summary>
        /// See IHintLoadable.LoadFromCachedXml
        /// </summary>
        /// <param name="element">Object element.</param>
        void IHintLoadable.LoadFromCachedXml(XmlElement element)
        {
            // Same required attributes as a server reply, so a cached element lacking action or
            // uid throws.
            this.LoadAttributes(element);
        }
    }
}
