using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo
{
	/// <summary>
	/// Represents an collection of watches owned by the current MilaRo core.  Provides support for both
	/// adding remove watches from the core services.
	/// </summary>
	public class WatchCollection : MilaRoCollectionBase<Watch>
	{
		private WatchRegisterHandler	WatchRegister;
		private WatchUnregisterHandler	WatchUnregister;

		internal WatchCollection() : base()
		{
			WatchRegister = null;
			WatchUnregister = null;
		}

		protected override void LoadList(System.Xml.XmlElement element)
		{
			throw new NotSupportedException();
		}

		internal void AttachWatchRegisterHandler(WatchRegisterHandler handler)
		{
			WatchRegister += handler;
		}

		internal void AttachWatchUnregisterHandler(WatchUnregisterHandler handler)
		{
			WatchUnregister += handler;
		}

		internal void DetachWatchRegisterHandler()
		{
			WatchRegister = null;
		}

		internal void DetachWatchUnregisterHandler()
		{
			WatchUnregister = null;
		}

		/// <summary>
		/// Adds an existing watch object to the watch collection.
		/// </summary>
		/// <param name="instance">The watch to add.</param>
		public void Add(Watch instance)
		{
			// The server addresses watches by bare number, so "watch12" is sent as "watch create
			// 12".
			string watchid = instance.Name.Replace("watch", "");
			string cmdstr = String.Format("watch create {0}", watchid);

			SendServerRequest(cmdstr, new ServerResponseHandler(
				delegate(object sender, ServerRequestArgs e)
				{
					// Registration runs only after the core confirms creation, and a failure at
					// any step rolls the watch back by destroying it on the core.
					try
					{
						InternalList.Add(instance.Name, instance);
						SendObjectRegister(instance.Name, instance);
						// WatchRegister stays null until a handler is attached, and calling it
						// then throws, which sends the watch down the rollback path.
						WatchRegister(this, new WatchRegisterArgs(instance));
					}
					catch (Exception)
					{
						this.Remove(instance);
					}
				}));
		}
		
		public void Remove(Watch instance)
		{
			try
			{
				string cmdstr = String.Format("watch destroy {0}", instance.Name.Replace("watch", ""));

				ServerResponseHandler handler = new ServerResponseHandler(
					delegate(object sender, ServerRequestArgs e)
					{
						// The unregister handler is notified before the watch leaves the list,
						// so it can still look the watch up.
						WatchUnregister(this, new WatchRegisterArgs(instance));
						InternalList.Remove(instance.Name);
						SendObjectUnregister(instance.Name, instance);
					});

				SendServerRequest(cmdstr, handler);
			}
			// A failure passes on to the caller, once the handler is detached below.
			finally
			{
				// The request handler is detached whether or not the destroy command succeeded, so
				// the instance cannot send further requests.
				if (instance != null)
				{
					instance.DetachServerRequestHandler();
				}
			}
		}

		public Watch Create()
		{
			// A no-op request is used only to obtain a fresh transaction id, which then becomes
			// the number of the new watch.
			int index = SendServerRequest("noop").TrID;
			Watch watch = new Watch(index);
			this.Add(watch);
			return watch;
		}

		internal void Watch_Register(object sender, WatchRegisterArgs e)
		{
			this.Add(e.Instance);
		}

		internal void Watch_Unregister(object sender, WatchRegisterArgs e)
		{
			this.Remove(e.Instance);
		}
	}
}
