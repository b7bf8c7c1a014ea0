/*
 * Describes one command for the connection: Server_Request formats Command with the sender's index
 * or name, sends it with the optional plugin namespace and Data, then stores the reply in
 * Response.
 */
using System;

namespace MilaRo
{
	public class ServerRequestArgs : EventArgs
	{
		private string myPlugin;
		private string myCommand;
		private string myData;
		private ResponseMessage myResponse;

		public ServerRequestArgs(string command)
			: this(null, command, null)
		{
		}

		public ServerRequestArgs(string plugin, string command)
			: this(plugin, command, null)
		{
		}

		public ServerRequestArgs(string plugin, string command, string data)
		{
			myCommand = command;
			myPlugin = plugin;
			myResponse = null;
			myData = data;
		}

		public string PluginNamespace
		{
			get { return myPlugin; }
		}

		public string Command
		{
			get { return myCommand; }
		}

		public string Data
		{
			get { return myData; }
		}

		public ResponseMessage Response
		{
			get { return myResponse; }
			// Only the assembly can set this; Server_Request does so once Receive returns.
			internal set { myResponse = value; }
		}

		public event ServerResponseHandler Handler;
		
		/// <summary>
		/// Calls the subscribed handlers once and then clears them, so a second call does nothing
		/// unless new handlers subscribe.
		/// </summary>
		internal void DispatchResponse()
		{
			if (Handler != null)
			{
				Handler(this, this);
				Handler = null;
			}
		}
	}
}
