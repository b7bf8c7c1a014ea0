/*
 * Event data describing an object that is being registered under a name.
 */
using System;

namespace MilaRo
{
	public class ObjectRegisterArgs : EventArgs
	{
		private string myName;
		private MilaRoObjectBase myInstance;
		private bool myAttachListHandlers;

		public ObjectRegisterArgs(string name, MilaRoObjectBase instance)
		{
			myName = name;
			myInstance = instance;
		}
		
		public string Name
		{
			get {
				return myName;
			}
		}
		
		public MilaRoObjectBase Instance
		{
			get {
				return myInstance;
			}
		}
		
		/// <summary>
		/// Handlers can set this so the raiser can read their choice after the event; it stays
		/// false until set.
		/// </summary>
		public bool AttachListHandlers
		{
			get {
				return myAttachListHandlers;
			}
			set {
				myAttachListHandlers = value;
			}
		}
	}
}
