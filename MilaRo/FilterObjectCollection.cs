using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo
{
	/// <summary>
	/// Mirrors the filter objects on the core, keyed by name, and keeps that map in step with local
	/// calls and with watch events.
	/// </summary>
	public class FilterObjectCollection : MilaRoCollectionBase<FilterObject>
	{
		private ObjectRenameHandler myObjectRenameHandler;

		/// <summary>
		/// Occurs when a filter object has been added to the MilaRo
		/// core system.
		/// </summary>
		public event EventHandler<FilterObjectEventArgs> FilterObjectCreated;

		/// <summary>
		/// Occurs when a filter object has been removed from the MilaRo
		/// core system.
		/// </summary>
		public event EventHandler<FilterObjectEventArgs> FilterObjectRemoved;

		/// <summary>
		/// Occurs when a filter object has been changed on the MilaRo
		/// core system.
		/// </summary>
		public event EventHandler<FilterObjectEventArgs> FilterObjectChanged;

		/// <summary>
		/// Occurs when a filter object has been renamed on the MilaRo
		/// core system.
		/// </summary>
		public event EventHandler<FilterObjectRenamedEventArgs> FilterObjectRenamed;

		internal FilterObjectCollection() : base()
		{
			myObjectRenameHandler = new ObjectRenameHandler(Object_Rename);
		}

		/// <summary>
		/// Adds a filter object to the MilaRo core system.
		/// </summary>
		/// <param name="instance">The filter object to add to the MilaRo core system.</param>
		/// <exception cref="InvalidOperationException">Throws if the filter object has no name.</exception>
		public void Add(FilterObject instance)
		{
			// The name forms part of the "new" command, so a null or empty name would produce a
			// malformed request.
			if(instance.Name == null || "" == instance.Name)
			{
				throw new InvalidOperationException("Cannot add an unnamed filter object.");
			}

			// The type name is lower-cased to build the command, so a Host object named "a" is
			// sent as "new host a".
			string cmdstr = String.Format("new {0} {1}",
				instance.FilterObjectType.ToString().ToLower(),
				instance.Name
				);

			SendServerRequest(cmdstr, new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
			{
				try
				{
					// The object enters the list and registry only once the core has accepted it;
					// on failure it is collected again and the error passes on.
					this.InternalList[instance.Name] = instance;
					instance.AttachObjectRenameHandler(myObjectRenameHandler);
					SendObjectRegister(instance.Name, instance);
				}
				catch (Exception)
				{
					Remove(instance);
					throw;
				}
			}));
		}

		/// <summary>
		/// Removes a filter object by name from the MilaRo core.
		/// </summary>
		/// <param name="name">The name of the filter object to remove from the MilaRo core.</param>
		public void Remove(string name)
		{
			Remove(this[name]);
		}

		/// <summary>
		/// Removes a filter object by reference from the MilaRo core.
		/// </summary>
		/// <param name="instance">The instance of the filter object to remove from the MilaRo core.</param>
		public void Remove(FilterObject instance)
		{
			// The core removes objects through "collect"; local state is dropped only after the
			// reply arrives.
			string cmdstr = String.Format("collect {0}", instance.Name);

			SendServerRequest(cmdstr, new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
			{
				InternalList.Remove(instance.Name);
				SendObjectUnregister(instance.Name, instance);
				instance.DetachServerRequestHandler();
			}));
		}

		public void List()
		{
			SendServerRequest("glob *", new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
				{
					LoadList(e.Response.Document.DocumentElement);
				})
			);
		}

		public override FilterObject this[string name]
		{
			get
			{
				return BaseGetObject(name);
			}
		}

		/// <summary>
		/// Keeps the key in step when an object renames itself, so lookups by the new name work and
		/// the old name no longer resolves.
		/// </summary>
		private void Object_Rename(object sender, ObjectRenameArgs e)
		{
			if (InternalList.ContainsKey(e.OldName))
			{
				InternalList.Remove(e.OldName);
			}
			this.InternalList[e.NewName] = e.Instance as FilterObject;
		}

		protected override void LoadList(XmlElement element)
		{
			foreach (XmlElement child in element.ChildNodes)
			{
				string name = child.Attributes["name"].Value;

				// An object already known to the registry is reused; only a name not yet seen is
				// built from the cached listing XML and registered.
				FilterObject query = SendObjectRequest(name);
				if(query == null)
				{
					query = new FilterObject(name);
					((IHintLoadable)query).LoadFromCachedXml(child);
					query.AttachObjectRenameHandler(myObjectRenameHandler);
					SendObjectRegister(name, query);
				}
				InternalList[name] = query;
			}
		}

		internal void Server_Event(object sender, WatchEventArgs e)
		{
			EventMessage msg = e.Message as EventMessage;

			switch (msg.Code)
			{
				case WatchCodes.New:
					string objname = e.Message.Document.DocumentElement.ChildNodes[0].Attributes["name"].Value;

					FilterObject created = new FilterObject();
					((IHintLoadable)created).LoadFromCachedXml(e.Message.Document.DocumentElement.ChildNodes[0] as XmlElement);
					// The key is taken from the loaded XML, which is the same name that is passed
					// in the event.
					InternalList[created.Name] = created;
					created.AttachObjectRenameHandler(myObjectRenameHandler);
					SendObjectRegister(created.Name, created);

					OnFilterObjectCreated(new FilterObjectEventArgs(objname, created));
					break;

				case WatchCodes.Collect:
					string remove = e.Message.Document.DocumentElement.ChildNodes[0].InnerText;
					FilterObject removed = null;
					InternalList.TryGetValue(remove, out removed);
					// Subscribers are told even when the object was never known locally; in that
					// case Instance is null.
					OnFilterObjectRemoved(new FilterObjectEventArgs(remove, removed));
					if (removed != null)
					{
						InternalList.Remove(remove);
						SendObjectUnregister(remove, removed);
						removed.DetachServerRequestHandler();
					}
					break;

				case WatchCodes.Data:
					string changedName = e.Message.Document.DocumentElement.ChildNodes[0].Attributes["name"].Value;
					FilterObject changed = null;
					InternalList.TryGetValue(changedName, out changed);
					if (changed != null)
					{
						((IHintLoadable)changed).LoadFromCachedXml(e.Message.Document.DocumentElement.ChildNodes[0] as XmlElement);
						OnFilterObjectChanged(new FilterObjectEventArgs(changedName, changed));
					}
					break;

				case WatchCodes.Rename:
					string oldname = e.Message.Document.DocumentElement.ChildNodes[0].InnerText;
					string newname = e.Message.Document.DocumentElement.ChildNodes[1].InnerText;

					FilterObject renamed = null;
					InternalList.TryGetValue(oldname, out renamed);
					if (renamed != null)
					{
						// Renames reported by the core re-key the list directly and do not send a
						// rename request back to the server.
						InternalList.Remove(oldname);
						InternalList[newname] = renamed;
						renamed.SetName(newname);
						OnFilterObjectRenamed(new FilterObjectRenamedEventArgs(oldname, newname, renamed));
					}
					break;
			}
		}

		protected virtual void OnFilterObjectCreated(FilterObjectEventArgs e)
		{
			if (FilterObjectCreated != null)
			{
				FilterObjectCreated(this, e);
			}
		}

		protected virtual void OnFilterObjectChanged(FilterObjectEventArgs e)
		{
			if (FilterObjectChanged != null)
			{
				FilterObjectChanged(this, e);
			}
		}

		protected virtual void OnFilterObjectRemoved(FilterObjectEventArgs e)
		{
			if (FilterObjectRemoved != null)
			{
				FilterObjectRemoved(this, e);
			}
		}

		protected virtual void OnFilterObjectRenamed(FilterObjectRenamedEventArgs e)
		{
			if (FilterObjectRenamed != null)
			{
				FilterObjectRenamed(this, e);
			}
		}
	}

	/// <summary>
	/// Carries the name of the affected object and its instance, which may be null when a removed
	/// object was unknown.
	/// </summary>
	public class FilterObjectEventArgs : EventArgs
	{
		private FilterObject _instance;
		private string _name;

		public FilterObjectEventArgs(string name, FilterObject instance)
		{
			_instance = instance;
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}

		public FilterObject Instance
		{
			get { return _instance; }
		}
	}

	public class FilterObjectRenamedEventArgs : EventArgs
	{
		private FilterObject _instance;
		private string _oldName;
		private string _newName;

		public FilterObjectRenamedEventArgs(string oldName, string newName, FilterObject instance)
		{
			_instance = instance;
			_oldName = oldName;
			_newName = newName;
		}

		public string OldName
		{
			get { return _oldName; }
		}

		public string NewName
		{
			get { return _newName; }
		}
	
		public FilterObject Instance
		{
			get { return _instance; }
		}
    }
}
