using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo
{
	/// <summary>
	/// Represents an event indicating the creation of a new thread.
	/// </summary>
	public class ThreadEventArgs : EventArgs
	{
		private Thread myThread;
		public ThreadEventArgs(Thread thread)
		{
			this.myThread = thread;
		}

		/// <summary>
		/// Gets the instance of the Thread object that originated this event.
		/// </summary>
		public Thread Instance
		{
			get { return myThread; }
		}
	}

	/// <summary>
	/// Represents a thread destroyed event.
	/// </summary>
	public class ThreadDestroyedEventArgs : EventArgs
	{
		private string myThread;
		private Thread myInstance;

		public ThreadDestroyedEventArgs(string thread, Thread instance)
		{
			this.myInstance = instance;
			this.myThread = thread;
		}

		/// <summary>
		/// Gets the name of the thread object destroyed.
		/// </summary>
		public string ThreadName
		{
			get { return myThread; }
		}

		/// <summary>
		/// Gets a read-only reference to the destroyed thread instance.
		/// </summary>
		public Thread Instance
		{
			get { return myInstance; }
		}
	}

	/// <summary>
	/// Represents the collection of Thread objects on the MilaRo core.
	/// </summary>
	public class ThreadCollection : MilaRoCollectionBase<Thread>
	{
		private PluginRequestHandler myPluginRequestHandler;
		
		/// <summary>
		/// Raised when a new thread has been created on the MilaRo core.
		/// This event is passed through the watch event system, and will not be raised
		/// unless you are watching the output of the thread.
		/// </summary>
		public event EventHandler<ThreadEventArgs> ThreadCreated;

		/// <summary>
		/// Raised when a thread has been destroyed on the MilaRo core.
		/// This event is passed through the watch event system, and will not be raised
		/// unless you are watching the output of the thread.
		/// </summary>
		public event EventHandler<ThreadDestroyedEventArgs> ThreadDestroyed;

		/// <summary>
		/// Raised when a thread has been changed on the MilaRo core.
		/// This event is passed through the watch event system, and will not
		/// be raised unless you are watching the output of the thread.
		/// </summary>
		public event EventHandler<ThreadEventArgs> ThreadChanged;
		
		internal ThreadCollection()
			: base()
		{
		}

		public override void Cleanup()
		{
			base.Cleanup();
			// The plugin handler is dropped after the base cleanup, so threads created later get
			// no plugin resolver.
			DetachPluginRequestHandler();
		}

		/// <summary>
		/// Cancels a thread with a given name.
		/// </summary>
		/// <param name="name">The name of the thread object to cancel.</param>
		public void Cancel(string name)
		{
			Thread thr = this[name];
			if (thr != null)
			{
				Cancel(thr);
			}
		}

		/// <summary>
		/// Cancels a thread with the given instance object.
		/// </summary>
		/// <param name="instance">The thread object to cancel.</param>
		public void Cancel(Thread instance)
		{
			// The "thread" prefix is stripped because the core expects only the number, so
			// "thread7" is sent as "thread cancel 7".
			string cmdstr = String.Format("thread cancel {0}",
				instance.Name.Replace("thread", ""));

			SendServerRequest(cmdstr, new ServerResponseHandler(
				delegate(object Sender, ServerRequestArgs e)
				{
					Remove(instance);
				}));
		}

		/// <summary>
		/// The thread leaves the list and drops its plugin handler before it is unregistered, and
		/// detaching the request handler comes last. The list is locked as in Add.
		/// </summary>
		private void Remove(Thread instance)
		{
			lock (InternalList)
			{
				InternalList.Remove(instance.Name);
			}
			instance.DetachPluginRequestHandler();
			SendObjectUnregister(instance.Name, instance);
			instance.DetachServerRequestHandler();
		}

		/// <summary>
		/// Updates the list of threads running on the MilaRo core.
		/// </summary>
		public void List()
		{
			SendServerRequest("thread list",
				new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
				{
					LoadList(e.Response.Document.DocumentElement);
				}));
		}

		protected override void LoadList(XmlElement element)
		{
				foreach (XmlElement child in element.ChildNodes)
				{
					Add(child);
				}
		}

		private Thread Add(XmlElement item)
		{
			// Locked because watch events and list replies can both add threads to the same map.
			lock (InternalList)
			{
				// The core's numeric "thread" attribute gets the prefix, so thread 3 is keyed as
				// "thread3".
				string name = "thread" + item.Attributes["thread"].Value;

				Thread thr = SendObjectRequest(name);
				// New threads get the plugin resolver before loading, and existing ones are only
				// refreshed, which keeps one instance per name.
				if (thr == null)
				{
					thr = new Thread(name);
					thr.AttachPluginRequestHandler(myPluginRequestHandler);
					((IHintLoadable)thr).LoadFromCachedXml(item);
					SendObjectRegister(name, thr);
				}
				else
				{
					((IHintLoadable)thr).LoadFromCachedXml(item);
				}
				InternalList[name] = thr;

				return thr;
			}
		}

		protected virtual void OnThreadCreated(ThreadEventArgs e)
		{
			if (ThreadCreated != null)
			{
				ThreadCreated(this, e);
			}
		}

		protected virtual void OnThreadDestroyed(ThreadDestroyedEventArgs e)
		{
			if (ThreadDestroyed != null)
			{
				ThreadDestroyed(this, e);
			}
		}

		protected virtual void OnThreadChanged(ThreadEventArgs e)
		{
			if (ThreadChanged != null)
			{
				ThreadChanged(this, e);
			}
		}

		internal void Server_Event(object sender, WatchEventArgs e)
		{
			EventMessage msg = e.Message as EventMessage;

			switch (msg.Code)
			{
				case WatchCodes.Create:
					Thread created = Add(msg.Document.DocumentElement.ChildNodes[0] as XmlElement);
					OnThreadCreated(new ThreadEventArgs(created));
					break;

				case WatchCodes.Destroy:
					// Destroy and data events name the thread by number in the message, not in the
					// XML body.
					Thread destroyed = this.SendObjectRequest("thread" + msg.Thread);

					if (destroyed != null)
					{
						((IHintLoadable)destroyed).LoadFromCachedXml(msg.Document.DocumentElement.ChildNodes[0] as XmlElement);
						// The final state is loaded and announced before removal, so handlers
						// still see a registered thread.
						OnThreadDestroyed(new ThreadDestroyedEventArgs(destroyed.Name, destroyed));
						Remove(destroyed);
					}
					break;

				case WatchCodes.Data:
					Thread changed = SendObjectRequest("thread" + msg.Thread);
					if (changed != null)
					{
						((IHintLoadable)changed).LoadFromCachedXml(msg.Document.DocumentElement.ChildNodes[0] as XmlElement);
						OnThreadChanged(new ThreadEventArgs(changed));
					}
					break;
			}
		}

		internal void AttachPluginRequestHandler(PluginRequestHandler handler)
		{
			myPluginRequestHandler = handler;
		}

		internal void DetachPluginRequestHandler()
		{
			myPluginRequestHandler = null;
		}
	}
}
