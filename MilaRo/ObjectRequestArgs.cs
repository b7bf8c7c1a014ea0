/*
 * Event data for looking up an object either by name or by type and index; a handler puts the
 * result in Response for the raiser to read.
 */
using System;

namespace MilaRo
{
	public class ObjectRequestArgs : EventArgs
	{
		private MilaRoObjectTypes myObjectType;
		private int myIndex;
		private string myName;
		private object myResponse;

		/// <summary>
		/// A name lookup sets index -1 and type None, marking the type-and-index fields as unused.
		/// </summary>
		public ObjectRequestArgs(string name)
		{
			myName = name;
			myIndex = -1;
			myObjectType = MilaRoObjectTypes.None;
			myResponse = null;
		}

		/// <summary>
		/// A type-and-index lookup leaves Name null.
		/// </summary>
		public ObjectRequestArgs(MilaRoObjectTypes type, int index)
		{
			myIndex = index;
			myObjectType = type;
			myName = null;
			myResponse = null;
		}

		public MilaRoObjectTypes ObjectType
		{
			get { return myObjectType; }
		}

		public int Index
		{
			get { return myIndex; }
		}

		public string Name
		{
			get { return myName; }
		}

		public object Response
		{
			get { return myResponse; }
			set { myResponse = value; }
		}
	}
}
