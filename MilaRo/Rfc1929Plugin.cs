using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo {
	/// <summary>
	/// Provides client-side access to <see href="http://www.faqs.org/rfcs/rfc1929.html">RFC1929</see>
	/// user authentication data of a remote MilaRo <see cref="IPlugin"/>.
	/// </summary>
	[Plugin("rfc1929")]
	public class Rfc1929Plugin: VariableAccessBase, IPlugin {

		/// <summary>
		/// Gets an array of user names configured in the RFC1929 plugin.
		/// </summary>
		/// <returns></returns>
		public string[] GetUserList() {
			List<string> result = new List<string>();
			// The wildcard lists every variable whose name starts with the user prefix; that
			// prefix is stripped to give the user name.
			SendServerRequest("list rfc1929:user-*", delegate (object sender, ServerRequestArgs e) {
				if (e.Response.Document.DocumentElement != null) {
					foreach (XmlElement el in e.Response.Document.DocumentElement) {
						result.Add(el.Attributes["name"].Value.Replace("rfc1929:user-", ""));
					}
				}
			});
			return result.ToArray();
		}

		/// <summary>
		/// Adds or modifies a user/password record in the RFC1929 plugin.
		/// </summary>
		/// <param name="user"></param>
		/// <param name="password"></param>
		public void Add(string user, string password) {
			// Add and SetPassword write the same variable, so adding an existing user replaces its
			// password.
			SetValue<string>("user-" + user, password);
		}

		/// <summary>
		/// Removes a user/password record from the RFC1929 plugin, if it exists.
		/// </summary>
		/// <param name="user"></param>
		public void Remove(string user) {
			// Removing a user is unsetting its variable.
			Unset("user-" + user);
		}

		/// <summary>
		/// Changes the password for a user/password record in the RFC1929 plugin.
		/// </summary>
		/// <param name="user"></param>
		/// <param name="password"></param>
		public void SetPassword(string user, string password) {
			SetValue<string>("user-" + user, password);
		}

		/// <summary>
		/// The watch and detach members do nothing because this plugin uses only variable access
		/// and raises no watch events.
		/// </summary>
		void IPlugin.DetachServerRequestHandler() {
			return;
		}

		void IPlugin.AttachWatchRegisterHandler(WatchRegisterHandler handler) {
			return;
		}

		void IPlugin.AttachWatchUnregisterHandler(WatchUnregisterHandler handler) {
			return;
		}

		void IPlugin.DetachWatchRegisterHandler() {
			return;
		}

		void IPlugin.DetachWatchUnregisterHandler() {
			return;
		}

		/// <summary>
		/// This plugin has no per-thread data, so null is returned for any thread.
		/// </summary>
		IPluginData IPlugin.CreatePluginData(int thread) {
			return null;
		}

		/// <summary>
		/// Variable names are qualified with this namespace, giving names such as "rfc1929:user-"
		/// plus the user name.
		/// </summary>
		protected override string VariableNamespace {
			get { return "rfc1929"; }
		}
	}
}
