/*
 * Connects the msnp plugin to the host. It keeps the server request handler and passes it to the
 * log store, which it creates up front, and to the object, statistics and variable collections,
 * which it creates on first access. A watch registered through the host delivers server events to
 * Watch_ServerEvent. That method passes log and SNMP events to the logs, tracks system reset and
 * ready states, and forwards msnp events to the object collection. Cleanup releases the
 * collections so that the next access creates new ones.
 */
namespace MilaRo.Plugins.Msnp
{
    using System;

    [Plugin("msnp")]
    public sealed class MsnpPlugin : IPlugin
    {
        private ServerRequestHandler myServerRequestHandler = null;
        private MsnpObjectCollection myObjects = null;
        private MsnpNode myRoot = null;
        private Watch myWatch = null;
        private WatchRegisterHandler myWatchRegister = null;
        private WatchUnregisterHandler myWatchUnregister = null;
        private MsnpLogs myLogs = null;
        private MsnpVariableList myVariables = null;
        private MsnpStatistics myStatistics = null;
        /// <summary>
        /// True between a system Reset event and the following Ready event. While it is set,
        /// non-system events are not forwarded to the objects.
        /// </summary>
        private bool myIsResetting;

        public MsnpPlugin() : base() {
            this.myServerRequestHandler = null;
            this.myWatchRegister = null;
            this.myWatchUnregister = null;
            this.myObjects = null;
            this.myRoot = null;
            this.myLogs = new MsnpLogs();
            this.myVariables = null;
            this.myStatistics = null;
        }

        private ServerRequestHandler ServerRequest {
            get { return this.myServerRequestHandler; }
        }

        /// <summary>
        /// The handler is copied in on first access only, so the server request handler must be
        /// attached before Objects is first read. Statistics and Variables below behave the same
        /// way.
        /// </summary>
        public MsnpObjectCollection Objects {
            get {
                if (this.myObjects == null) {
                    this.myObjects = new MsnpObjectCollection();
                    this.myObjects.AttachServerRequestHandler(this.ServerRequest);
                }

                return this.myObjects;
            }
        }

        public MsnpStatistics Statistics {
            get {
                if (this.myStatistics == null) {
                    this.myStatistics = new MsnpStatistics();
                    this.myStatistics.AttachServerRequestHandler(this.ServerRequest);
                }

                return this.myStatistics;
            }
        }

        public MsnpVariableList Variables {
            get {
                if (this.myVariables == null) {
                    this.myVariables = new MsnpVariableList();
                    this.myVariables.AttachServerRequestHandler(this.ServerRequest);
                }

                return this.myVariables;
            }
        }

        public MsnpLogs Logs {
            get {
                return this.myLogs;
            }
        }

        /// <summary>
        /// Looked up once as "/" and cached. If the result is not an MsnpNode, the field stays null
        /// and the lookup is retried on the next access.
        /// </summary>
        public MsnpNode Root {
            get {
                if (this.myRoot == null) {
                    this.myRoot = this.Objects["/"] as MsnpNode;
                }

                return this.myRoot;
            }
        }

        /// <summary>
        /// The cast requires the event message to be an EventMessage.
        /// </summary>
        void Watch_ServerEvent(object sender, WatchEventArgs e) {
            EventMessage message = (EventMessage)e.Message;

            // Logs receive log and SNMP events before the reset check, so they keep getting them
            // during a reset.
            if (this.myLogs != null) {
                if (message.Type == WatchTypes.Log || message.Type == WatchTypes.Snmp) {
                    this.myLogs.DispatchWatchEvent(e);
                }
            }

            if (message.Type == WatchTypes.System && message.Code == WatchCodes.Reset) {
                this.myIsResetting = true;
            }

            if (message.Type == WatchTypes.System && message.Code == WatchCodes.Ready) {
                this.myIsResetting = false;
            }

            // A Reset event sets the flag and is still forwarded, because it is a system event; a
            // Ready event clears the flag.
            if (this.myIsResetting && message.Type != WatchTypes.System) {
                return;
            }

            // Only events whose header names the msnp plugin reach the object collection, and only
            // once Objects has been created.
            if (message.Header.Plugin != "msnp") {
                return;
            }

            if (this.myObjects != null) {
                this.myObjects.DispatchWatchEvent(e);
            }
        }

        /// <summary>
        /// Detaches handlers from the root, the objects and the host. A terminated connection while
        /// the watch is unregistered is ignored.
        /// </summary>
        ~MsnpPlugin() {
            if (this.myRoot != null) {
                this.myRoot.DetachObjectRenameHandler();
                this.myRoot.DetachObjectRequestHandler();
                this.myRoot.DetachServerRequestHandler();
                this.myRoot = null;
            }

            if (this.myObjects != null) {
                this.myObjects.Cleanup();
                this.myObjects.DetachObjectRenameHandler();
                this.myObjects.DetachServerRequestHandler();
                this.myObjects = null;
            }

            ((IPlugin)this).DetachWatchRegisterHandler();

            try {
                ((IPlugin)this).DetachWatchUnregisterHandler();
            } catch (ConnectionTerminatedException) {
            }

            ((IPlugin)this).DetachServerRequestHandler();
        }

        /// <summary>
        /// Throws a NullReferenceException when no server request handler is attached, because the
        /// delegate is invoked directly.
        /// </summary>
        public ResponseMessage SendCommand(string command) {
            ServerRequestArgs e = new ServerRequestArgs("msnp", command);
            this.myServerRequestHandler(this, e);
            return e.Response;
        }

        /// <summary>
        /// The same handler also goes to the logs, and DetachServerRequestHandler removes it from
        /// both.
        /// </summary>
        void IPlugin.AttachServerRequestHandler(ServerRequestHandler handler) {
            this.myServerRequestHandler += handler;
            this.myLogs.AttachServerRequestHandler(handler);
        }

        void IPlugin.DetachServerRequestHandler() {
            this.myLogs.DetachServerRequestHandler();
            this.myServerRequestHandler = null;
        }

        /// <summary>
        /// Each call creates a new watch, replaces the stored one and calls the handler straight
        /// away to register it.
        /// </summary>
        void IPlugin.AttachWatchRegisterHandler(WatchRegisterHandler handler) {
            this.myWatch = new Watch(82);
            this.myWatch.ServerEvent += new WatchEventHandler(this.Watch_ServerEvent);
            this.myWatch.Code = WatchCodes.Plugin;
            this.myWatch.Type = WatchTypes.Plugin;
            this.myWatchRegister += handler;
            handler(this, new WatchRegisterArgs(this.myWatch));
        }

        void IPlugin.AttachWatchUnregisterHandler(WatchUnregisterHandler handler) {
            this.myWatchUnregister += handler;
        }

        void IPlugin.DetachWatchRegisterHandler() {
            this.myWatchRegister = null;
        }

        /// <summary>
        /// If the connection has ended or the call times out, the watch is cleaned up locally
        /// instead. The unregister handler is cleared in every case.
        /// </summary>
        void IPlugin.DetachWatchUnregisterHandler() {
            if (this.myWatch != null && this.myWatchUnregister != null) {
                try {
                    this.myWatchUnregister(this, new WatchRegisterArgs(this.myWatch));
                } catch (ConnectionTerminatedException) {
                    this.myWatch.Cleanup();
                } catch (TimeoutException) {
                    this.myWatch.Cleanup();
                }
            }

            this.myWatchUnregister = null;
        }

        IPluginData IPlugin.CreatePluginData(int thread) {
            return new MsnpThreadData(thread);
        }

        /// <summary>
        /// Each existing part is cleaned up and then dropped. The logs are replaced with a new
        /// instance rather than set to null.
        /// </summary>
        void IPlugin.Cleanup() {
            if (this.myRoot != null) {
                this.myRoot.Cleanup();
            }

            if (this.myObjects != null) {
                this.myObjects.Cleanup();
            }

            if (this.myVariables != null) {
                this.myVariables.Cleanup();
            }

            if (this.myStatistics != null) {
                this.myStatistics.Cleanup();
            }

            if (this.myLogs != null) {
                this.myLogs.Cleanup();
            }

            this.myObjects = null;
            this.myRoot = null;
            this.myLogs = new MsnpLogs();
            this.myVariables = null;
            this.myStatistics = null;
        }
    }
}
