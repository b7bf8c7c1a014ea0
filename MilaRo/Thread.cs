/*
 * Represents one server connection thread: GetInstance sends a "thread show" command, and the
 * response handler passes the returned element to LoadAttributes. LoadFromCachedXml feeds
 * LoadAttributes without any server request. LoadAttributes fills the connection addresses, ports,
 * raw statistics and plugin names. For each plugin that has child data, it builds and keeps one
 * IPluginData object through the attached plugin request handler. GetPluginData reads those
 * objects and reloads from the server once when one is missing.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo {
    /// <summary>
    /// A connection thread on the server; its name is "thread" followed by the numeric id, which
    /// commands strip off again.
    /// </summary>
    public class Thread : MilaRoObjectBase, IHintLoadable {
        /// <summary>
        /// Keyed by element name from conn/statistics. A reload overwrites matching entries but
        /// never removes any.
        /// </summary>
        private Dictionary<string, object> myStatistics;
        private Dictionary<string, IPluginData> myPluginData;
        private string mySourceAddress;
        private int mySourcePort;
        private string myDestinationAddress;
        private int myDestinationPort;
        /// <summary>
        /// Stays null until a load includes a conn element. It is then the plugin names in
        /// plugin-list order, or an empty array when the list is absent.
        /// </summary>
        private string[] myPlugins;
        private int myId;
        /// <summary>
        /// Seconds since the Unix epoch, as parsed from the creation attribute.
        /// </summary>
        private int myCreation;
        /// <summary>
        /// When null, SendPluginInterfaceRequest gives null, so no new plugin data objects can be
        /// created.
        /// </summary>
        private PluginRequestHandler myPluginRequestHandler;

        /// <summary>
        /// Neither constructor contacts the server; nothing is loaded until GetInstance or
        /// LoadFromCachedXml runs.
        /// </summary>
        public Thread() {
            myName = null;
            myStatistics = new Dictionary<string, object>();
            myPluginData = new Dictionary<string, IPluginData>();
        }

        public Thread(string threadId) : this() {
            // For example, "42" gives the name "thread42".
            myName = "thread" + threadId;
        }

        public string SourceAddress {
            get {
                return mySourceAddress;
            }
        }

        public string DestinationAddress {
            get {
                return myDestinationAddress;
            }
        }

        public int SourcePort {
            get {
                return mySourcePort;
            }
        }

        public int DestinationPort {
            get {
                return myDestinationPort;
            }
        }

        public string[] Plugins {
            get {
                return myPlugins;
            }
        }

        /// <summary>
        /// Unknown statistics read as 0; known ones are the raw text from the server.
        /// </summary>
        public object GetStatistics(string name) {
            if (myStatistics.ContainsKey(name)) {
                return myStatistics[name];
            } else {
                return 0;
            }
        }

        /// <summary>
        /// creation holds seconds since 1970-01-01 UTC, e.g. 86400 gives 1970-01-02 00:00 UTC,
        /// shown in local time.
        /// </summary>
        public DateTime Creation {
            get {
                return Statistics.ConvertFromUnixTimestamp(myCreation).ToLocalTime();
            }
        }

        public int Id {
            get {
                return myId;
            }
        }

        /// <summary>
        /// The id argument is not used; the id comes from myName instead, so "thread42" sends
        /// "thread show 42". While detached, the request is only queued and the load waits for it.
        /// </summary>
        protected internal override void GetInstance(string id) {
            SendServerRequest(
                string.Format("thread show {0}", myName.Replace("thread", "")),
                new ServerResponseHandler(
                    delegate(object sender, ServerRequestArgs e) {
                        // Only the first child of the reply document is read as the thread
                        // element.
                        LoadAttributes((XmlElement)e.Response.Document.DocumentElement.ChildNodes[0]);
                    }
                )
            );
        }

        /// <summary>
        /// A null element loads nothing and leaves the version unchanged; a non-numeric thread
        /// attribute throws.
        /// </summary>
        protected override void LoadAttributes(XmlElement element) {
            if (element != null) {
                base.LoadAttributes(element);
                // The name is rebuilt from the server's attribute, replacing whatever the
                // constructor set.
                myName = "thread" + element.Attributes["thread"].Value;
                if (!int.TryParse(element.Attributes["thread"].Value, out myId)) {
                    throw new Exception("Invalid serialization data.");
                }

                // The creation attribute must be present and numeric, or the load throws.
                myCreation = int.Parse(element.Attributes["creation"].Value);
                // Without a conn element, addresses, ports, statistics and plugins keep their
                // earlier values.
                if (element["conn"] != null) {
                    mySourceAddress = element.SelectSingleNode("conn/source-address").InnerText;
                    // Destination fields may be absent, giving an empty address and port 0.
                    myDestinationAddress = element.SelectSingleNode("conn/destination-address") != null ? element.SelectSingleNode("conn/destination-address").InnerText : "";
                    // The source port is required, unlike the destination port.
                    mySourcePort = int.Parse(element.SelectSingleNode("conn/source-port").InnerText);
                    myDestinationPort = element.SelectSingleNode("conn/destination-port") != null ? int.Parse(element.SelectSingleNode("conn/destination-port").InnerText) : 0;

                    if (element["conn"]["statistics"] != null) {
                        foreach (XmlElement stat in element["conn"]["statistics"].ChildNodes) {
                            myStatistics[stat.Name] = stat.InnerText;
                        }
                    }
                    List<string> plugins = new List<string>();
                    {
                        XmlElement pluginList = element["conn"]["plugin-list"];
                        if (pluginList != null) {
                            foreach (XmlElement plugin in pluginList.ChildNodes) {
                                string name = plugin.Attributes["plugin"].Value;
                                plugins.Add(name);
                                IPluginData data = null;
                                // Plugin data is created on first sight through the plugin handler
                                // and then reused, so each plugin keeps one data object per
                                // thread.
                                if (plugin.ChildNodes.Count > 0) {
                                    // A key that holds null is treated like a missing one and gets
                                    // a fresh data object.
                                    if (!myPluginData.ContainsKey(name) || myPluginData[name] == null) {
                                        //This plugin instance doesn't exist so create it first
                                        IPlugin pluginInterface = SendPluginInterfaceRequest(name);
                                        // With no plugin handler, or one that returns null,
                                        // nothing is stored and this plugin's data is skipped for
                                        // this load.
                                        if (pluginInterface != null) {
                                            // The numeric thread id is passed, for example 42 for
                                            // "thread42".
                                            data = pluginInterface.CreatePluginData(int.Parse(myName.Replace("thread", "")));
                                            myPluginData[name] = data;
                                        }

                                    } else {
                                        data = myPluginData[name];
                                    }

                                    if (data != null) {
                                        data.LoadData(plugin);
                                    }
                                } else if (myPluginData.ContainsKey(name)) {
                                    //The plugin data doesn't exist so get rid of it
                                    myPluginData.Remove(name);
                                }
                            }
                        }
                        // The whole plugin list is replaced on every load that has a conn element.
                        myPlugins = plugins.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// A missing entry triggers one server reload before giving up with null.
        /// </summary>
        public IPluginData GetPluginData(string pluginName) {
            if (myPluginData.ContainsKey(pluginName)) {
                return myPluginData[pluginName];
            } else {
                // When the request is sent at once, its response handler reloads the data before
                // the second lookup. When the request is only queued, the lookup still fails and
                // null is returned.
                GetInstance(myName.Replace("thread", ""));
                if (myPluginData.ContainsKey(pluginName)) {
                    return myPluginData[pluginName];
                }
            }
            return null;
        }

        /// <summary>
        /// Loads from XML already at hand, such as a list reply, without sending a command.
        /// </summary>
        void IHintLoadable.LoadFromCachedXml(XmlElement element) {
            LoadAttributes(element);
        }

        private IPlugin SendPluginInterfaceRequest(string name) {
            if (myPluginRequestHandler != null) {
                return myPluginRequestHandler(name);
            } else {
                return null;
            }
        }

        /// <summary>
        /// Replaces any earlier handler rather than adding to it.
        /// </summary>
        internal void AttachPluginRequestHandler(PluginRequestHandler handler) {
            myPluginRequestHandler = handler;
        }

        internal void DetachPluginRequestHandler() {
            myPluginRequestHandler = null;
        }
    }
}
