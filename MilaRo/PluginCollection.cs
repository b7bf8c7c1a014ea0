/*
 * Mirrors the server's plugin list. List sends "plugin search" to fill the name-keyed list with
 * instances from SendObjectRequest, then sends "plugin list" to mark the entries whose used
 * attribute is "1" as active. Watch events with the Load and Unload codes set InUse on the plugin
 * looked up by name, unload its interface on Unload, and raise the matching event.
 * PluginInterfaceRequest resolves a plugin name to its Interface.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo
{
	public class PluginCollection : MilaRoCollectionBase<Plugin>
	{
		private PluginRequestHandler myPluginInterfaceRequest;

		public event EventHandler<PluginEventArgs> PluginLoaded;
		public event EventHandler<PluginEventArgs> PluginUnloaded;

		internal PluginCollection() : base()
		{
			myPluginInterfaceRequest = new PluginRequestHandler(_PluginInterfaceRequest);
		}

		public void List()
		{
			SendServerRequest("plugin search", new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
			{
				LoadList(e.Response.Document.DocumentElement);
			}));
			// Sent after the search request, whose handler fills the list that SetActivePlugins
			// reads by name.
			SendServerRequest("plugin list", new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
			{
				SetActivePlugins(e.Response.Document.DocumentElement);
			}));
		}

		private void SetActivePlugins(XmlElement xmlElement)
		{
			if (xmlElement != null)
			{
				XmlNodeList pluginNodes = xmlElement.SelectNodes("plugin");
				if (pluginNodes != null && pluginNodes.Count > 0)
				{
					foreach (XmlElement pluginElement in pluginNodes)
					{
						// Only a used value of exactly "1" marks a plugin, and plugins left out
						// here are not set inactive.
						if (pluginElement.Attributes["used"] != null && pluginElement.Attributes["used"].Value == "1")
						{
							this[pluginElement.Attributes["name"].Value].SetActive();
						}
					}
				}
			}
		}
        
		protected override void LoadList(XmlElement elements)
		{
			foreach (XmlElement element in elements.ChildNodes)
			{
				string pluginName = element.Attributes["name"].Value;

				// No plugin is created here; each entry is the instance SendObjectRequest returns
				// for the name.
				InternalList[pluginName] = SendObjectRequest(pluginName);
			}
		}

		public override Plugin this[string name]
		{
			get { return BaseGetObject(name); }
		}

		internal void Server_Event(object sender, WatchEventArgs e)
		{
			EventMessage msg = e.Message as EventMessage;

			switch (msg.Code)
			{
				case WatchCodes.Load:
					// The plugin name is the text of the event document's first child.
					string loadedName = msg.Document.DocumentElement.ChildNodes[0].InnerText;
					Plugin loaded = SendObjectRequest(loadedName);
					if (loaded != null)
					{
						loaded.InUse = true;
						OnPluginLoaded(new PluginEventArgs(loaded));
					}
					break;

				case WatchCodes.Unload:
					string unloadedName = msg.Document.DocumentElement.ChildNodes[0].InnerText;
					Plugin unloaded = SendObjectRequest(unloadedName);
					if (unloaded != null)
					{
						unloaded.InUse = false;
						// The interface is unloaded before any PluginUnloaded handler runs.
						unloaded.UnloadInterface();
						OnPluginUnloaded(new PluginEventArgs(unloaded));
					}
					break;
			}
		}

		protected virtual void OnPluginLoaded(PluginEventArgs e)
		{
			if (PluginLoaded != null)
			{
				PluginLoaded(this, e);
			}
		}

		protected virtual void OnPluginUnloaded(PluginEventArgs e)
		{
			if (PluginUnloaded != null)
			{
				PluginUnloaded(this, e);
			}
		}

		private IPlugin _PluginInterfaceRequest(string name)
		{
			// Goes through the indexer, so the name must already be in this collection's list.
			return this[name].Interface;
		}

		internal PluginRequestHandler PluginInterfaceRequest
		{
			get { return myPluginInterfaceRequest; }
		}
	}

	public class PluginEventArgs : EventArgs
	{
		private Plugin _instance;

		public PluginEventArgs(Plugin instance)
		{
			_instance = instance;
		}

		public Plugin Instance
		{
			get { return _instance; }
		}
	}
}
