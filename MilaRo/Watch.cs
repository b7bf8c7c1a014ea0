using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;

namespace MilaRo
{
    /// <summary>
    /// Represents an EventWatch on the server.  Long running.
    /// </summary>
    public class Watch : MilaRoObjectBase, IHintLoadable
    {
        private WatchEventHandler myServerEvent;
        private List<string> myThreads = new List<string>();
        private List<string> myPlugins = new List<string>();
        private WatchCodes myCode;
        private WatchTypes myType;

        /// <summary>
        /// Registers the current instance to receive events for this Watch.
        /// </summary>
        public event WatchEventHandler ServerEvent
        {
            // Subscribing and unsubscribing are synchronized on this instance, so adding and
            // removing handlers from several threads does not lose a handler.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                myServerEvent += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                myServerEvent -= value;
            }
        }

        /// <summary>
        /// Initializes the Watch class to the default state.
        /// </summary>
        public Watch()
        {
            myName = null;
        }

        /// <summary>
        /// Initializes the Watch class with the transaction id.
        /// </summary>
        /// <param name="transactionId">Watch transaction id.</param>
        public Watch(int transactionId)
        {
            // The name is "watch" followed by the transaction id. For example, 42 gives "watch42".
            // TrID and the server commands depend on this format.
            myName = "watch" + transactionId;
        }

        /// <summary>
        /// Dispatch event to all subscribers
        /// </summary>
        /// <param name="eventMessage">The event message.</param>
        internal void Dispatch(EventMessage eventMessage)
        {
            // The handlers run on the caller's thread. With no subscribers, the event is dropped.
            // The delegate is read once, so an unsubscribe on another thread cannot null it here.
            WatchEventHandler handler = myServerEvent;
            if (handler != null)
            {
                handler(this, new WatchEventArgs(eventMessage));
            }
        }

        /// <summary>
        /// Returns the transaction id of the watch.
        /// </summary>
        public int TrID
        {
            get
            {
                // The id is recovered by stripping "watch" from the name, so "watch42" gives 42. A
                // watch with no name reports 0.
                if (myName != null)
                    return Int32.Parse(this.myName.Replace("watch", ""));
                return 0;
            }
            set
            {
                // The id can only be assigned once, while there is no name. Later assignments are
                // ignored.
                if (myName == null)
                    myName = "watch" + value;
            }
        }

        protected internal override void GetInstance(string id)
        {
            SendServerRequest(string.Format("watch show {0}", myName.Replace("watch", "")),
                delegate(object sender, ServerRequestArgs e)
                {
                    // Only the first child of the reply root is read.
                    LoadAttributes((XmlElement)e.Response.Document.DocumentElement.ChildNodes[0]);
                });
        }

        /// <summary>
        /// SeeObjectBase.LoadAttributes()
        /// </summary>
        /// <param name="element">Element to load attributes from.</param>
        protected override void LoadAttributes(XmlElement element)
        {
            base.LoadAttributes(element);

            // The attributes transaction, type and code are required, and type and code must match
            // enum names, ignoring case. Otherwise this throws.
            myName = "watch" + element.Attributes["transaction"].Value;

            myType = (WatchTypes)Enum.Parse(typeof(WatchTypes), element.Attributes["type"].Value, true);
            myCode = (WatchCodes)Enum.Parse(typeof(WatchCodes), element.Attributes["code"].Value, true);

            // The plugin and thread lists are appended to, not replaced, so loading the same watch
            // again adds duplicates.
            foreach (XmlElement node in element.ChildNodes)
            {
                if (node.Name == "plugin")
                    myPlugins.Add(node.InnerText);

                if (node.Name == "thread")
                    myThreads.Add(node.InnerText);
            }
        }

        /// <summary>
        /// Modify the Watch
        /// </summary>
        /// <param name="Action">Action string.</param>
        /// <param name="Value">Watch code for set code, plugin name for add-plugin.</param>
        protected void ModifyWatch(string Action, string Value, ServerResponseHandler handler)
        {
            if (myName != null)
            {
                SendServerRequest(string.Format("watch {0} {1} {2}", Action, myName.Replace("watch", ""), Value), handler);
            }
            else
            {
                // A watch with no name has no server counterpart. The handler is called directly
                // with null arguments, which applies the change locally only.
                handler(this, null);
            }
        }

        /// <summary>
        /// Read/Write Watch Code
        /// </summary>
        public WatchCodes Code
        {
            get { return myCode; }
            set
            {
                // The server receives the enum name in lowercase, for example Unknown becomes
                // "unknown".
                ModifyWatch("set-code", value.ToString().ToLower(),
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myCode = value;
                    });
            }
        }

        /// <summary>
        /// Read/Write Watch Type
        /// </summary>
        public WatchTypes Type
        {
            get { return myType; }
            set
            {
                ModifyWatch("set-type", value.ToString().ToLower(),
                    delegate(object sender, ServerRequestArgs e)
                    {
                        myType = value;
                    });
            }
        }

        /// <summary>
        /// Add (writes directly to server) plugin from the watch plugin name list.
        /// </summary>
        /// <param name="plugin">Plugin name string.</param>
        public void AddPlugin(string plugin)
        {
            ModifyWatch("add-plugin", plugin,
                delegate(object sender, ServerRequestArgs e)
                {
                    myPlugins.Add(plugin);
                });
        }

        /// <summary>
        /// Add (writes directly to server) the plugin to the watch plugin name list.
        /// </summary>
        /// <param name="plugin">Plugin object.</param>
        public void AddPlugin(Plugin plugin)
        {
            // The server gets the Plugin's ToString text as the plugin name.
            AddPlugin(plugin.ToString());
        }

        /// <summary>
        /// Delete (writes directly to server) the plugin from the watch plugin name list.
        /// </summary>
        /// <param name="plugin">Plugin name string.</param>
        public void DeletePlugin(string plugin)
        {
            ModifyWatch("del-plugin", plugin,
                delegate(object sender, ServerRequestArgs e)
                {
                    // Removes only the first matching entry from the local list.
                    myPlugins.Remove(plugin);
                });
        }

        /// <summary>
        /// Delete (writes directly to server) the plugin from the watch plugin name list.
        /// </summary>
        /// <param name="plugin">Plugin object.</param>
        public void DeletePlugin(Plugin plugin)
        {
            DeletePlugin(plugin.ToString());
        }

        /// <summary>
        /// Add (writes directly to server) the thread owner to the watch thread name list.
        /// </summary>
        /// <param name="thread">Thread owner name string.</param>
        public void AddThread(string thread)
        {
            ModifyWatch("add-thread", thread,
                delegate(object sender, ServerRequestArgs e)
                {
                    myThreads.Add(thread);
                });
        }

        /// <summary>
        /// Delete (writes directly to server) the thread owner to the watch thread name list.
        /// </summary>
        /// <param name="thread">Thread owner name string.</param>
        public void DeleteThread(string thread)
        {
            ModifyWatch("del-thread", thread,
                delegate(object sender, ServerRequestArgs e)
                {
                    myThreads.Remove(thread);
                });
        }

        /// <summary>
        /// See IHintLoadable.LoadFromCachedXml
        /// </summary>
        /// <param name="element">Object element.</param>
        void IHintLoadable.LoadFromCachedXml(XmlElement element)
        {
            this.LoadAttributes(element);
        }
    }
}
