/*
 * Keeps a name-keyed registry of MilaRoObjectBase instances and hands collections four delegates
 * (request, register, unregister, rename) that route into it. Registering an instance stores it
 * under its name and wires it to this manager's rename handler and server request delegate.
 * Unregistering detaches both and drops the key, and renames move the entry to its new key.
 * ServerObjectList supplies the connection's request delegate at construction.
 */
using System;
using System.Collections.Generic;

namespace MilaRo
{
	internal abstract class ObjectManagerBase : IDisposable
	{
		private ClientConnection myConnection;
		private ObjectRequestHandler myObjectRequestHandler;
		private ObjectRegisterHandler myObjectRegisterHandler;
		private ObjectUnregisterHandler myObjectUnregisterHandler;
		private ObjectRenameHandler myObjectRenameHandler;
		private ServerRequestHandler myServerRequestHandler;
		private Dictionary<string, MilaRoObjectBase> myItems;

		internal ObjectManagerBase(ClientConnection connection)
		{
			myObjectRequestHandler = new ObjectRequestHandler(Collection_ObjectRequest);
			myObjectRegisterHandler = new ObjectRegisterHandler(Collection_ObjectRegister);
			myObjectUnregisterHandler = new ObjectUnregisterHandler(Collection_ObjectUnregister);
			myObjectRenameHandler = new ObjectRenameHandler(Object_Rename);
			myServerRequestHandler = null;
			myItems = new Dictionary<string, MilaRoObjectBase>();

			myConnection = connection;
		}

		internal virtual void AttachServerRequestHandler(ServerRequestHandler handler)
		{
			// Combines with any handler already attached; RegisterObject passes whatever combined
			// delegate is current at that moment to the instance.
			myServerRequestHandler += handler;
		}

		internal void DetachServerRequestHandler()
		{
			myServerRequestHandler = null;
		}

		internal void Cleanup()
		{
			// The loop runs over a copied array, so changes to myItems during the instances'
			// Cleanup calls cannot disturb it.
			MilaRoObjectBase[] remaining = new MilaRoObjectBase[myItems.Count];
			myItems.Values.CopyTo(remaining, 0);
			for (int i = 0; i < remaining.Length; i++)
			{
				remaining[i].Cleanup();
			}
			myItems.Clear();
			// With the registry null, any later register, request or rename on this manager
			// throws.
			myItems = null;
		}

		internal ObjectRequestHandler ObjectRequest
		{
			get { return myObjectRequestHandler; }
		}

		internal ObjectRegisterHandler ObjectRegister
		{
			get { return myObjectRegisterHandler; }
		}

		internal ObjectUnregisterHandler ObjectUnregister
		{
			get { return myObjectUnregisterHandler; }
		}

		internal ObjectRenameHandler ObjectRename
		{
			get { return myObjectRenameHandler; }
		}

		internal ServerRequestHandler ServerRequest
		{
			get { return myServerRequestHandler; }
		}

		private void Collection_ObjectRequest(object sender, ObjectRequestArgs e)
		{
			// The result travels back in e.Response, so the calling collection reads it from the
			// same args object it raised.
			e.Response = RequestObject(e.ObjectType, e.Index, e.Name);
		}

		private void Collection_ObjectRegister(object sender, ObjectRegisterArgs e)
		{
			RegisterObject(e.Name, e.Instance);
		}

		private void Collection_ObjectUnregister(object sender, ObjectRegisterArgs e)
		{
			UnregisterObject(e.Name, e.Instance);
		}

		private void Object_Rename(object sender, ObjectRenameArgs e)
		{
			RenameObject(e.OldName, e.NewName, e.Instance);
		}

		internal virtual void UnregisterObject(string name, MilaRoObjectBase instance)
		{
			// Detaches the instance's handlers before the key is dropped; removing a name that is
			// absent changes nothing.
			instance.DetachObjectRenameHandler(); instance.DetachServerRequestHandler();
			myItems.Remove(name);
		}

		internal virtual MilaRoObjectBase RequestObject(string name)
		{
			if (myItems.ContainsKey(name))
			{
				return myItems[name];
			}
			return null;
		}

		internal virtual MilaRoObjectBase RequestObject(MilaRoObjectTypes type, int index, string name)
		{
			if (myItems.ContainsKey(name))
			{
				return myItems[name];
			}
			// Builds the fallback key from the lowercased type name and the index; for a type
			// named Watch with index 5 this gives "watch5".
			string typedName = String.Format("{0}{1}", type.ToString().ToLower(), index.ToString());
			if (myItems.ContainsKey(typedName))
			{
				return myItems[typedName];
			}
			return null;
		}

		internal virtual void RegisterObject(string name, MilaRoObjectBase instance)
		{
			// Replaces any instance already stored under this name.
			myItems[name] = instance;
			// Lets the instance's later renames reach RenameObject, which updates this registry.
			instance.AttachObjectRenameHandler(myObjectRenameHandler);
			instance.AttachServerRequestHandler(ServerRequest);
		}

		internal void RenameObject(string oldName, string newName, MilaRoObjectBase instance)
		{
			if (myItems.ContainsKey(oldName))
			{
				myItems.Remove(oldName);
			}
			// Inserts the instance even when oldName was not registered, and replaces anything
			// already under newName.
			myItems[newName] = instance;
		}

		void IDisposable.Dispose()
		{
			Cleanup();
		}
	}

	internal class ServerObjectList : ObjectManagerBase
	{
		internal ServerObjectList(ClientConnection connection) : base(connection)
		{
			// Objects registered with this list receive the connection's own server request
			// delegate.
			base.AttachServerRequestHandler(connection.ServerRequest);
		}
	}
}
