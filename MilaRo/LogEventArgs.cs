/*
 * Event data holding a single text message for a log handler.
 */
using System;

namespace MilaRo
{
	public class LogEventArgs : EventArgs
	{
		private string myMessage;

		public LogEventArgs(string message)
		{
			myMessage = message;
		}
		
		public string Message
		{
			get {
				return myMessage;
			}
		}
	}
}
