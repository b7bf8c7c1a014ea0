using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo {
	/// <summary>
	/// Provides information about a MilaRo instance.
	/// </summary>
	public class Info: MilaRoObjectBase, IHintLoadable {

		string myHost;
		string myVersion;
		string myUser;
		List<string> myFeatures;
		int myUsers;
		int myUptime;
		int myTimestamp;
		int myStartup;

		/// <summary>
		/// Gets the host name.
		/// </summary>
		public string Host {
			get {
				return myHost;
			}
		}

		/// <summary>
		/// Gets the version of the host MilaRo instance.
		/// </summary>
		public string Version {
			get {
				return myVersion;
			}
		}

		/// <summary>
		/// Gets the user that has currently completed authentication
		/// with the host instance.
		/// </summary>
		public string User {
			get {
				return myUser;
			}
		}

		/// <summary>
		/// Gets the number of concurrent open connections to the
		/// host MilaRo instance. 
		/// </summary>
		public int Users {
			get {
				return myUsers;
			}
		}

		/// <summary>
		/// Gets a <see cref="DateTime"/> representing the current
		/// date and time of the MilaRo instance.
		/// </summary>
		public DateTime Time {
			get {
				// The timestamp is Unix seconds; for example 86400 gives 2 Jan 1970 UTC, converted
				// to local time. Zero gives the epoch.
				return new DateTime(1970, 1, 1).AddSeconds(myTimestamp).ToLocalTime();
			}
		}

		/// <summary>
		/// Gets a <see cref="DateTime"/> representing the date and
		/// time when the current executable was launched.
		/// </summary>
		public DateTime Startup {
			get {
				return new DateTime(1970, 1, 1).AddSeconds(myStartup).ToLocalTime();
			}
		}

		/// <summary>
		/// Gets a <see cref="TimeSpan"/> representing the total amount
		/// of time that the MilaRo instance has been running.
		/// </summary>
		public TimeSpan Uptime {
			get {
				// The uptime is in seconds; 3661 gives 1:01:01.
				return new TimeSpan(0, 0, myUptime);
			}
		}

		public List<string> Features {
			get {
				if (myFeatures == null) {
					myFeatures = new List<string>();
				}
				return myFeatures;
			}
		}

		/// <summary>
		/// Sends a request to the host MilaRo instance to refresh
		/// the internal properties cache.
		/// </summary>
		public void Refresh() {
			try {
				SendServerRequest("info", delegate(object sender, ServerRequestArgs e) {
					((IHintLoadable)this).LoadFromCachedXml(e.Response.Document.DocumentElement);
				});
			} catch(MilaRoException ex) {
				// Return code 2 clears the cached identity fields instead of throwing; uptime,
				// timestamps and features keep their old values.
				if (ex.Response.Header.ReturnCode == 2) {
					myVersion = null;
					myUser = null;
					myUsers = 0;
					myHost = null;
				} else {
					throw;
				}
			} 
		}

		void IHintLoadable.LoadFromCachedXml(XmlElement element) {
			if (element == null) {
				return;
			}

			// Each field is overwritten only when present, so a partial reply keeps earlier values
			// for missing fields.
			if (element.Attributes["host"] != null) {
				myHost = element.Attributes["host"].Value;
			}

			if (element["version"] != null) {
				myVersion = element["version"].InnerText;
			}
			if (element["user"] != null) {
				myUser = element["user"].InnerText;
			}
			if (element["users"] != null) {
				// TryParse already sets the out value to zero on failure; the assignment only
				// makes that explicit.
				if (int.TryParse(element["users"].InnerText, out myUsers) == false) {
					myUsers = 0;
				}
			}
			if (element["uptime"] != null) {
				if (int.TryParse(element["uptime"].InnerText, out myUptime) == false) {
					myUptime = 0;
				}
			}
			if (element["timestamp"] != null) {
				if (int.TryParse(element["timestamp"].InnerText, out myTimestamp) == false) {
					myTimestamp = 0;
				}
			}
			if (element["startup"] != null) {
				if (int.TryParse(element["startup"].InnerText, out myStartup) == false) {
					myStartup = 0;
				}
			}
			if (element["features"] != null) {
				myFeatures = new List<string>(element["features"].ChildNodes.Count);
				foreach (XmlNode node in element["features"].ChildNodes) {
					myFeatures.Add(node.InnerText);
				}
			}
		}
	}
}
