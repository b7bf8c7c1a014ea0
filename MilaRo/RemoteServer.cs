using System;
using System.Collections.Generic;

namespace MilaRo {
	/// <summary>
	/// Provides client-side access to an instance of MilaRo
	/// accessible over a network connection.
	/// </summary>
	public class RemoteServer: IDisposable {

		string myRemoteHost;
		int myRemotePort;
		ClientConnection myConnection;
		ServerObjectList myObjectList;

		// object containers
		FilterObjectCollection myFilterObjects;
		RuleCollection myRules;
		ThreadCollection myThreads;
		PluginCollection myPlugins;
		WatchCollection myWatches;
		MilaRoVariables myVars;
		UserCollection myUsers;
		Blackboard myBlackboard;
		Statistics myStatistics;

		string myUsername;
		string myPassword;
		Watch myWatch;
		License myLicensing;
		Info myInfo;
		bool myCreateWatches;
		bool myIsResetting;

		/// <summary>
		/// Constructs a new <see cref="RemoteServer"/> for a remote MilaRo instance.
		/// </summary>
		/// <param name="createWatches">Whether a watch for server events is created when connecting.</param>
		public RemoteServer(bool createWatches) {
			myCreateWatches = createWatches;
			myRemoteHost = null;
			myRemotePort = -1;
			myConnection = null;
			myObjectList = null;
			myFilterObjects = null;
			myRules = null;
			myThreads = null;
			myPlugins = null;
			myWatches = null;
			myVars = null;
			myUsers = null;
			myBlackboard = null;
			myStatistics = null;
			myUsername = null;
			myPassword = null;
			myWatch = null;
			myLicensing = null;
		}

		ClientConnection Connection {
			get {
				return myConnection;
			}
		}

		ServerObjectList ObjectList {
			get {
				return myObjectList;
			}
		}

		/// <summary>
		/// Creates a clone of this <see cref="RemoteServer"/> connected
		/// to the same host and with the same credentials. This performs
		/// a complete initialization identical to that of 
		/// <see cref="Connect(string, int, string, string)"/>.
		/// </summary>
		/// <returns>An <see cref="RemoteServer"/> instance that connected
		/// to the same host using the same credentials as this one.</returns>
		public RemoteServer Clone() {
			RemoteServer server = new RemoteServer(myCreateWatches);
			server.Connect(RemoteHost, RemotePort, myUsername, myPassword);
			return server;
		}

		/// <summary>
		/// Connects to a MilaRo instance that is listening on the specified
		/// remote host and port for incoming connections.
		/// </summary>
		/// <param name="remoteHost">The remote host to connect to.</param>
		/// <param name="remotePort">The remote port to connect to.</param>
		public void Connect(string remoteHost, int remotePort) {
			Connect(remoteHost, remotePort, null, null);
		}

		/// <summary>
		/// <para>Connects to a MilaRo instance that is listening on the specified
		/// remote host and port for incoming connections. Supply authentication
		/// credentials to <paramref name="user"/> and <paramref name="password"/> to
		/// perform the internal authentication immediately after connecting.</para>
		/// <para>If authentication fails, an exception is thrown, and this
		/// <see cref="RemoteServer"/> instance is disposed.</para>
		/// <para>If the host MilaRo instance does not require authentication,
		/// supplying credentials to this method will have no effect.</para>
		/// </summary>
		/// <param name="remoteHost"></param>
		/// <param name="remotePort"></param>
		/// <param name="user"></param>
		/// <param name="password"></param>
		public void Connect(string remoteHost, int remotePort, string user, string password) {
			myRemoteHost = remoteHost;
			myRemotePort = remotePort;
			myUsername = user;
			myPassword = password;
			// A fresh connection is created every time, so a second Connect disconnects the old
			// connection and drops the collections bound to it first.
			Disconnect();
			myConnection = new ClientConnection();
			try {
				myConnection.Connect(remoteHost, remotePort, user, password);
				Initialize();
			} catch {
				myConnection.Disconnect();
				myConnection = null;
				throw;
			}
		}

		/// <summary>
		/// Sets this instance up on the connection: a new object list, the main watch unless one
		/// is kept from before a server reset, the plugins, and the threads linked to them.
		/// </summary>
		private void Initialize() {
			// The object list must exist before any collection getter runs, since every getter
			// attaches its handlers to it.
			myObjectList = new ServerObjectList(myConnection);
			if (myCreateWatches == true && myWatch == null) {
				// The watch is created before the plugins are listed, so the Plugins getter
				// finds the watch collection ready to hook plugin interfaces into.
				myWatch = Watches.Create();
				myWatch.Type = WatchTypes.All;
				myWatch.ServerEvent += Server_Event;
			}
			PluginCollection pc = Plugins;
			ThreadCollection tc = Threads;
			// Threads forward plugin interface requests to the plugin collection, so plugins
			// must be loaded before the thread list.
			tc.AttachPluginRequestHandler(pc.PluginInterfaceRequest);
			tc.List();
		}

		/// <summary>
		/// Reconnects to the current remote host and port using the same
		/// authentication credentials as were used previously.
		/// </summary>
		public void Reconnect() {
			if (IsConnected) {
				Disconnect();
			}
			// Cleanup runs again even when Disconnect already ran it; it is harmless because every
			// field is null-checked and reset.
			Cleanup();
			Connect(myRemoteHost, myRemotePort, myUsername, myPassword);
		}

		/// <summary>
		/// Authenticates the current connection to the remote host
		/// as a specified user. This does not require an existing connection.
		/// </summary>
		/// <param name="user"></param>
		/// <param name="password"></param>
		public void Auth(string user, string password) {
			// Throws NullReferenceException when no connection object exists, for example before
			// Connect or after Disconnect.
			myConnection.Auth(user, password);
		}

		/// <summary>
		/// Authenticates the current connection to the remote host
		/// using the username/password that was used to connect.
		/// This does not require an existing connection.
		/// </summary>
		public void Auth() {
			myConnection.Auth(myUsername, myPassword);
		}

		/// <summary>
		/// Terminates any connection to a remote host.
		/// </summary>
		public void Disconnect() {
			Cleanup();
			if (myConnection != null) {
				myConnection.Disconnect();
			}
			myConnection = null;
		}

		/// <summary>
		/// Gets the version reported by the host MilaRo instance.
		/// </summary>
		public string ServerVersion {
			get {
				if (myConnection == null || myConnection.IsConnected == false) {
					throw new NotConnectedException();
				}
				return myConnection.ServerVersion;
			}
		}

		/// <summary>
		/// Detects if the host MilaRo instance requires authentication
		/// to continue using the established connection.
		/// </summary>
		public bool RequiresAuthentication {
			get {
				if (myConnection == null || myConnection.IsConnected == false) {
					throw new NotConnectedException();
				}
				return myConnection.AuthRequired;
			}
		}

		/// <summary>
		/// Disposes of unused managed resources.
		/// </summary>
		private void Cleanup () {
			try {
				// Removing the watch needs a live connection; any error is swallowed so the local
				// teardown below always runs.
				if (myWatch != null && myConnection.IsConnected == true) {
					Watches.Remove(myWatch);
				}
			} catch {
			}
			if (myObjectList != null) {
				myObjectList.Cleanup();
			}
			CleanupServerState();
			if (myBlackboard != null) {
				myBlackboard.Cleanup();
			}
			if (myPlugins != null) {
				myPlugins.Cleanup();
			}
			if (myWatches != null) {
				myWatches.Cleanup();
			}
			// Nulling the fields makes each lazy getter build a new collection against the next
			// connection.
			myObjectList = null;
			myPlugins = null;
			myWatches = null;
			myBlackboard = null;
			myWatch = null;
		}

		/// <summary>
		/// Disposes of the collections that cache the server's configuration, threads and
		/// information, so that each getter loads them again.
		/// </summary>
		private void CleanupServerState() {
			if (myFilterObjects != null) {
				myFilterObjects.Cleanup();
			}
			if (myRules != null) {
				myRules.Cleanup();
			}
			if (myThreads != null) {
				myThreads.Cleanup();
			}
			if (myVars != null) {
				myVars.Cleanup();
			}
			if (myUsers != null) {
				myUsers.Cleanup();
			}
			if (myStatistics != null) {
				myStatistics.Cleanup();
			}
			if (myLicensing != null) {
				myLicensing.Cleanup();
			}
			if (myInfo != null) {
				myInfo.Cleanup();
			}
			myFilterObjects = null;
			myRules = null;
			myThreads = null;
			myVars = null;
			myUsers = null;
			myStatistics = null;
			myLicensing = null;
			myInfo = null;
		}

		/// <summary>
		/// Gets the remote host.
		/// </summary>
		public string RemoteHost {
			get {
				return myRemoteHost;
			}
		}
		/// <summary>
		/// Gets the remote port.
		/// </summary>
		public int RemotePort {
			get {
				return myRemotePort;
			}
		}

		private void Server_Event(object sender, WatchEventArgs e) {
			EventMessage em = e.Message as EventMessage;
			// While a server reset is in progress only reset messages get through; other events
			// would refer to state about to be discarded.
			if (myIsResetting == true && em.Type != WatchTypes.Reset) {
				return;
			}
			// Only events from the core server are routed here; events raised by plugins are
			// ignored.
			if (em.Header.Plugin == "milaro") {
				switch (em.Type) {
					case WatchTypes.Thread:
						if (myThreads != null) {
							myThreads.Server_Event(sender, e);
						}
						break;
					case WatchTypes.Plugin:
						if (myPlugins != null) {
							myPlugins.Server_Event(sender, e);
						}
						break;
					case WatchTypes.Rule:
						if (myRules != null) {
							myRules.Server_Event(sender, e);
						}
						break;
					case WatchTypes.User:
						if (myUsers != null) {
							myUsers.Server_Event(sender, e);
						}
						break;
					case WatchTypes.Object:
						if (myFilterObjects != null) {
							myFilterObjects.Server_Event(sender, e);
						}
						break;
					case WatchTypes.Reset:
						switch (em.Code) {
							case WatchCodes.Start:
								myIsResetting = true;
								if (myBlackboard != null) {
									// The blackboard is saved when the reset starts so its
									// contents are not lost when Cleanup discards the collections.
									myBlackboard.StoreBlackboardBackup(e);
								}
								break;
							case WatchCodes.End:
								// At reset end the collections that cache the server's state are
								// dropped and this instance is set up again on the same connection,
								// so later access reloads from the server. The main watch, the
								// plugins with their watches, and the blackboard with the backup
								// taken at the start are kept, so their holders go on hearing.
								CleanupServerState();
								Initialize();
								myIsResetting = false;
								break;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Gets the authentication username that this <see cref="RemoteServer"/> instance was
		/// instantiated with. If the host MilaRo instance did not require
		/// authentication, or you have changed the username with a 
		/// <see cref="Auth(string, string)"/>, a <c>null</c> value is returned.
		/// </summary>
		public string Username {
			get {
				return myUsername;
			}
		}
		/// <summary>
		/// Gets a <see cref="FilterObjectCollection"/> instance, which allows you
		/// to access and manipulate filter-specific <see cref="IFilterObject"/>
		/// instances on the host MilaRo instance.
		/// </summary>
		public FilterObjectCollection FilterObjects {
			get {
				if (myFilterObjects == null) {
					myFilterObjects = new FilterObjectCollection();
					myFilterObjects.List();
					// List runs before the object handlers are attached, so the first load cannot
					// look up or register shared objects.
					myFilterObjects.AttachObjectRequestHandler(myObjectList.ObjectRequest);
					myFilterObjects.AttachObjectRegisterHandler(myObjectList.ObjectRegister);
					myFilterObjects.AttachObjectUnregisterHandler(myObjectList.ObjectUnregister);
					myFilterObjects.AttachObjectRenameHandler(myObjectList.ObjectRename);
					myFilterObjects.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myFilterObjects;
			}
		}

		/// <summary>
		/// Gets a <see cref="RuleCollection"/> instance, which allows you to
		/// access and manipulate <see cref="Rule">rules</see> on the host
		/// MilaRo instance.
		/// </summary>
		public RuleCollection Rules {
			get {
				if (myRules == null) {
					myRules = new RuleCollection();
					myRules.List();
					myRules.AttachObjectRequestHandler(myObjectList.ObjectRequest);
					myRules.AttachObjectRegisterHandler(myObjectList.ObjectRegister);
					myRules.AttachObjectUnregisterHandler(myObjectList.ObjectUnregister);
					myRules.AttachObjectRenameHandler(myObjectList.ObjectRename);
					myRules.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myRules;
			}
		}

		/// <summary>
		/// Gets a <see cref="ThreadCollection"/> instance, which allows you to
		/// access and manipulate the active <see cref="TcpThread">TCP threads</see>
		/// on the host MilaRo instance.
		/// </summary>
		public ThreadCollection Threads {
			get {
				if (myThreads == null) {
					myThreads = new ThreadCollection();
					// Threads are not listed here; Initialize calls List after linking the plugin
					// request handler.
					myThreads.AttachObjectRequestHandler(myObjectList.ObjectRequest);
					myThreads.AttachObjectRegisterHandler(myObjectList.ObjectRegister);
					myThreads.AttachObjectUnregisterHandler(myObjectList.ObjectUnregister);
					myThreads.AttachObjectRenameHandler(myObjectList.ObjectRename);
					myThreads.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myThreads;
			}
		}

		/// <summary>
		/// Gets a <see cref="License"/> instance, which contains
		/// information about the MilaRo instance's product licensing.
		/// </summary>
		public License LicenseInformation {
			get {
				if (myLicensing == null) {
					myLicensing = new License();
					myLicensing.AttachServerRequestHandler(myConnection.ServerRequest);
					myLicensing.Refresh();
				}
				return myLicensing;
			}
		}

		/// <summary>
		/// Gets a <see cref="Info"/> instance, which contains
		/// information about the MilaRo instance.
		/// </summary>
		public Info ServerInformation {
			get {
				if (myInfo == null) {
					myInfo = new Info();
					myInfo.AttachServerRequestHandler(myConnection.ServerRequest);
					myInfo.Refresh();
				}
				return myInfo;
			}
		}

		/// <summary>
		/// Gets a <see cref="PluginCollection"/> instance, which allows
		/// you to access and manipulate <see cref="IPlugin">plugins</see>
		/// on the host MilaRo instance.
		/// </summary>
		public PluginCollection Plugins {
			get {
				if (myPlugins == null) {
					myPlugins = new PluginCollection();
					myPlugins.List();
					myPlugins.AttachObjectRequestHandler(myObjectList.ObjectRequest);
					myPlugins.AttachObjectRegisterHandler(myObjectList.ObjectRegister);
					myPlugins.AttachObjectUnregisterHandler(myObjectList.ObjectUnregister);
					myPlugins.AttachObjectRenameHandler(myObjectList.ObjectRename);
					myPlugins.AttachServerRequestHandler(myConnection.ServerRequest);
					// Plugins loaded before watches were enabled, or with no interface, get no
					// watch hooks.
					foreach (Plugin p in myPlugins) {
						if (myCreateWatches == true && p.Interface != null) {
							p.Interface.AttachWatchRegisterHandler(Watches.Watch_Register);
							p.Interface.AttachWatchUnregisterHandler(Watches.Watch_Unregister);
						}
					}
				}
				return myPlugins;
			}
		}

		/// <summary>
		/// Gets a <see cref="WatchCollection"/> instance, which allows
		/// you to access and manipulate user-created
		/// <see cref="T:MilaRo.Watch">watches</see> for the host MilaRo
		/// instance.
		/// </summary>
		public WatchCollection Watches {
			get {
				if (myWatches == null) {
					myWatches = new WatchCollection();
					myWatches.AttachObjectRequestHandler(myObjectList.ObjectRequest);
					myWatches.AttachObjectRegisterHandler(myObjectList.ObjectRegister);
					myWatches.AttachObjectUnregisterHandler(myObjectList.ObjectUnregister);
					myWatches.AttachObjectRenameHandler(myObjectList.ObjectRename);
					myWatches.AttachWatchRegisterHandler(myConnection.WatchRegister);
					myWatches.AttachWatchUnregisterHandler(myConnection.WatchUnregister);
					myWatches.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myWatches;
			}
		}

		/// <summary>
		/// Gets a <see cref="UserCollection"/> instance, which allows you
		/// to access and manipulate the <see cref="T:MilaRo.User">users</see>
		/// of the host MilaRo instance.
		/// </summary>
		public UserCollection Users {
			get {
				if (myUsers == null) {
					myUsers = new UserCollection();
					myUsers.List();
					myUsers.AttachObjectRequestHandler(myObjectList.ObjectRequest);
					myUsers.AttachObjectRegisterHandler(myObjectList.ObjectRegister);
					myUsers.AttachObjectUnregisterHandler(myObjectList.ObjectUnregister);
					myUsers.AttachObjectRenameHandler(myObjectList.ObjectRename);
					myUsers.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myUsers;
			}
		}

		/// <summary>
		/// Gets a <see cref="MilaRoVariables"/> instance, which allows
		/// you to access and manipulate the internal variables
		/// of the host MilaRo instance.
		/// </summary>
		public MilaRoVariables Variables {
			get {
				if (myVars == null) {
					myVars = new MilaRoVariables();
					myVars.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myVars;
			}
		}
		/// <summary>
		/// Gets a <see cref="Statistics"/> instance, which allows
		/// you to access the statistical counter data on the host
		/// MilaRo instance.
		/// </summary>
		public Statistics Statistics {
			get {
				if (myStatistics == null) {
					myStatistics = new Statistics();
					myStatistics.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myStatistics;
			}
		}

		/// <summary>
		/// Sends a raw command to the host MilaRo instance, and returns the
		/// response.
		/// </summary>
		/// <param name="command">The command text to send.</param>
		/// <returns></returns>
		public ResponseMessage SendCommand(string command) {
			// The serial number pairs this call with its reply, so Receive waits for the response
			// to this command and not another.
			int serial = myConnection.Send(null, command);
			return myConnection.Receive(serial);
		}

		/// <summary>
		/// Gets a <see cref="Blackboard"/> instance, which allows
		/// you access the contents of the blackboards on the host
		/// MilaRo instance.
		/// </summary>
		public Blackboard Blackboard {
			get {
				if (myBlackboard == null) {
					myBlackboard = new Blackboard();
					myBlackboard.AttachServerRequestHandler(myConnection.ServerRequest);
				}
				return myBlackboard;
			}
		}
		#region IDisposable Members

		void IDisposable.Dispose()
		{
			Cleanup();
			// Unlike Disconnect, a connection that has already dropped is not disconnected again.
			if (myConnection != null && myConnection.IsConnected == true) {
				myConnection.Disconnect();
			}
			myConnection = null;
		}

		/// <summary>
		/// Gets a value indicating whether there is an established connection
		/// with the host MilaRo instance.
		/// </summary>
		public bool IsConnected {
			get {
				return (myConnection != null && myConnection.IsConnected == true);
			}
		}

		#endregion

		/// <summary>
		/// Gets the unique identification string assigned to this client
		/// connection.
		/// </summary>
		public string ConnectionId {
			get {
				// Throws NullReferenceException when not connected.
				return myConnection.ConnectionId;
			}
		}
	}
}
