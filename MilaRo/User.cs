using System;
using System.Collections.Generic;

namespace MilaRo {
	/// <summary>
	/// Represents a client <see cref="User"/> from the connected
	/// MilaRo instance.
	/// </summary>
	public class User : MilaRoObjectBase, IHintLoadable {
		
		int myLevel;
		string myRealname;
		string myPassword;
		List<string> myPlugins;

		/// <summary>
		/// Constructs an empty <see cref="User"/> class instance.
		/// </summary>
		public User() : base() {
			myPlugins = new List<string>();
		}

		/// <summary>
		/// Constructs an <see cref="User"/> class instance with a specified
		/// user name.
		/// </summary>
		/// <param name="name"></param>
		public User(string name) : base(name) {
			myName = name;
			myPlugins = new List<string>();
		}

		/// <summary>
		/// Gets the name of this <see cref="User"/>.
		/// </summary>
		/// <remarks>
		/// User names are immutable and may not be changed.
		/// Attempts to change a users name will result in
		/// an exception.
		/// </remarks>
		/// <exception cref="NotSupportedException" caption="Cannot rename an user." />
		public override string Name {
			get { return myName; }
			set {
				// Renaming is allowed only before the user is attached; once it is bound to a
				// server record its name is the key.
				if (!IsAttached) {
					myName = value;
				} else {
					throw new NotSupportedException("Cannot rename an user.");
				}
			}
		}

		/// <summary>
		/// This member is not available for <see cref="User"/> classes.
		/// </summary>
		public override string Description {
			get {
				throw new NotSupportedException();
			}
			set {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the security clearance level of this <see cref="User"/>. 
		/// The host MilaRo instance will allow access to critical commands and
		/// behavior depending on the security clearance of the user.
		/// </summary>
		public int Level {
			get { return myLevel; }
			set {
				UserModify("set-level", value.ToString(), delegate(object sender, ServerRequestArgs e) {
					myLevel = value;
				});
			}
		}

		/// <summary>
		/// Gets or sets the real name of this <see cref="User"/>
		/// </summary>
		public string RealName {
			get { return myRealname; }
			set {
				// The real name is quoted so a value containing spaces or quotes stays one argument.
				UserModify("set-name", QuoteArgument(value), delegate(object sender, ServerRequestArgs e) {
					myRealname = value;
				});
			}
		}

		/// <summary>
		/// Gets an array of plugins allowed to access information and/or
		/// control the actions of this <see cref="User"/>.
		/// If this array is empty, it indicates that all plugins registered
		/// on the host MilaRo instance may access this <see cref="User"/>.
		/// </summary>
		public string[] Plugins {
			get {
				return myPlugins.ToArray();
			}
		}

		/// <summary>
		/// Sets the encrypted password of this <see cref="User"/>
		/// on the host MilaRo instance.
		/// </summary>
		/// <param name="newPassword">The new encrypted password to use.</param>
		public void SetPassword(string newPassword) {
			// The doubled braces leave a literal {0} in the request, which the request layer
			// presumably fills with this user's name; newPassword is inserted as given, without
			// quoting.
			SendServerRequest(string.Format("user set-pass {{0}} {0}", newPassword));
		}

		/// <summary>
		/// Adds a new <see cref="IPlugin">plugin</see> to the list of plugins that
		/// may access this <see cref="User"/>.
		/// </summary>
		/// <param name="name">The class name of the plugin.</param>
		public void AddPlugin(string name) {
			UserModify("add-plugin", name, delegate(object sender, ServerRequestArgs e) {
				myPlugins.Add(name);
			});
		}

		/// <summary>
		/// Removes an existing <see cref="IPlugin">plugin</see> from the list of plugins
		/// that are allowed access to this <see cref="User"/>.
		/// </summary>
		/// <param name="name">The class name of the plugin to remove.</param>
		public void RemovePlugin(string name) {
			UserModify("del-plugin", name, delegate(object sender, ServerRequestArgs e) {
				myPlugins.Remove(name);
			});
		}

		/// <summary>
		/// Adds a new plugin to the list of plugins that may access
		/// this <see cref="User"/>.
		/// </summary>
		/// <param name="instance">The <see cref="Plugin"/> instance to add.</param>
		public void AddPlugin(Plugin instance) {
			UserModify("add-plugin", instance.Name, delegate(object sender, ServerRequestArgs e) {
				myPlugins.Add(instance.Name);
			});
		}

		/// <summary>
		/// Removes an existing plugin from the list of plugins that are
		/// allowed access to this <see cref="User"/>.
		/// </summary>
		/// <param name="instance">The <see cref="Plugin"/> instance to remove.</param>
		public void RemovePlugin(Plugin instance) {
			UserModify("del-plugin", instance.Name, delegate(object sender, ServerRequestArgs e) {
				myPlugins.Remove(instance.Name);
			});
		}

		/// <summary>
		/// <para>Sends a user property modification request to the host MilaRo
		/// instance. The result of the modification is applied to the local
		/// copy of the class.</para>
		/// <para>For example, calling <c>UserModify("add-plugin", "x", h)</c>
		/// would result in a request of "user add-plugin {name} x" being sent
		/// to the host MilaRo instance.</para>
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		/// <param name="handler"></param>
		protected void UserModify(string key, string value, ServerResponseHandler handler) {
			// The doubled braces survive formatting as {0}, so "set-level" with 5 becomes "user
			// set-level {0} 5", with the name slot left for the request layer.
			SendServerRequest(string.Format("user {0} {{0}} {1}", key, value), handler);
			// A detached user has no server to confirm the change, so the handler runs here with
			// null arguments to apply the value locally.
			if (!IsAttached) {
				handler(null, null);
			}
		}

		/// <summary>
		/// Handles the internal configuration of this <see cref="User"/>
		/// given a server XML element.
		/// </summary>
		/// <param name="element"></param>
		protected override void LoadAttributes(System.Xml.XmlElement element) {
			base.LoadAttributes(element);
			// Clearing first keeps a reload from appending to plugins left over from an earlier
			// load.
			myPlugins.Clear();
			// The user attribute is required; an element without it throws.
			myName = element.Attributes["user"].Value;
			if (element["level"] != null) {
				// int.Parse throws on a non-numeric level instead of falling back to zero.
				myLevel = int.Parse(element["level"].InnerText);
			} else {
				myLevel = 0;
			}
			if (element["name"] != null) {
				myRealname = element["name"].InnerText;
			} else {
				myRealname = null;
			}
			if (element["plugin-list"] != null) {
				foreach (System.Xml.XmlElement e in element["plugin-list"]) {
					myPlugins.Add(e.InnerText);
				}
			} else {
				myPlugins.Clear();
			}
		}

		/// <summary>
		/// Requests and loads an instance of a remote <see cref="User"/>
		/// from the host MilaRo instance.
		/// </summary>
		/// <param name="name"></param>
		internal protected override void GetInstance(string name) {
			// The response is loaded by the handler, so the fields stay unchanged if the request
			// fails.
			SendServerRequest(string.Format("user show {0}", name), delegate(object sender, ServerRequestArgs e) {
				LoadAttributes(e.Response.Document.DocumentElement);
			});
		}
		#region IHintLoadable Members

		void IHintLoadable.LoadFromCachedXml(System.Xml.XmlElement element) {
			LoadAttributes(element);
		}
		#endregion
	}
}
