/*
 * Event data carrying the response message delivered to a watch.
 */
using System;

namespace MilaRo
{
	public class WatchEventArgs : EventArgs
	{
		private ResponseMessage myMessage;

		public WatchEventArgs(ResponseMessage message)
		{
			myMessage = message;
		}
		
		public ResponseMessage Message
		{
			get {
				return myMessage;
			}
		}
	}
}
