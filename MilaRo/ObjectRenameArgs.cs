/*
 * Event data for a rename, holding the object's old name, its new name and the instance itself.
 */
using System;

namespace MilaRo
{
	public class ObjectRenameArgs : EventArgs
	{
		private string myOldName;
		private string myNewName;
		private MilaRoObjectBase myInstance;

		/// <summary>
		/// All three values are fixed here, since every property is read-only.
		/// </summary>
		public ObjectRenameArgs(string oldName, string newName, MilaRoObjectBase instance)
		{
			myOldName = oldName;
			myNewName = newName;
			myInstance = instance;
		}
		
		public string NewName
		{
			get {
				return myNewName;
			}
		}

		public string OldName
		{
			get {
				return myOldName;
			}
		}

		public MilaRoObjectBase Instance
		{
			get {
				return myInstance;
			}
		}
	}
}
