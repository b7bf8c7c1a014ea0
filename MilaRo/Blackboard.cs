/*
 * Wraps the server's blackboard commands. Import resets the board, then loads the new XML inside
 * the reset's response handler, and reloads the XML last kept by StoreBlackboardBackup when that
 * load throws.
 */
using System;

namespace MilaRo
{
	public class Blackboard : MilaRoObjectBase
	{
		private string myBackup;

		public void Import(string xmlData)
		{
			SendServerRequest("blackboard reset", new ServerResponseHandler(
				delegate(object sender, ServerRequestArgs e)
				{
					ServerRequestArgs args = new ServerRequestArgs(null, "blackboard import", xmlData);
					try
					{
						this.ServerRequest(this, args);
					}
					catch (Exception)
					{
						args = new ServerRequestArgs(null, "blackboard import", myBackup);
						this.ServerRequest(this, args);
						// The original failure still reaches the caller once the backup has been
						// reloaded.
						throw;
					}
				}));
		}

		public string Export()
		{
			string result = null;
			SendServerRequest("blackboard show", new ServerResponseHandler(
				delegate(object sender, ServerRequestArgs e)
				{
					result = e.Response.Document.DocumentElement.OuterXml;
				}));
			// Stays null unless the show handler ran before SendServerRequest returned.
			return result;
		}
		
		public void Reset()
		{
			SendServerRequest("blackboard reset");
		}

		public void Commit()
		{
			SendServerRequest("blackboard commit");
		}

		internal void StoreBlackboardBackup(WatchEventArgs e)
		{
			myBackup = e.Message.Document.DocumentElement.InnerXml;
		}

	}
}
