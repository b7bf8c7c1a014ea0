/*
 * Event data naming the watch to be registered or unregistered.
 */
using System;

namespace MilaRo
{
	public class WatchRegisterArgs : EventArgs
	{
		private Watch myInstance;

		public WatchRegisterArgs(Watch instance)
		{
			myInstance = instance;
		}
		
		public Watch Instance
		{
			get {
				return myInstance;
			}
		}
	}
}
