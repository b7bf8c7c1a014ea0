using System;

namespace MilaRo {
	/// <summary>
	/// Provides data for <see cref="Rule"/> events.
	/// </summary>
	public class RuleEventArgs : EventArgs {
		int myIndex;
		Rule myInstance;
		string myUid;

		/// <summary>
		/// Constructs a rule event argument instance.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="uid"></param>
		/// <param name="instance"></param>
		public RuleEventArgs (int index, string uid, Rule instance) {
			myIndex = index;
			myInstance = instance;
			myUid = uid;
		}

		/// <summary>
		/// Gets the index of the <see cref="Rule"/> that generated the event.
		/// </summary>
		public int Index {
			get {
				return myIndex;
			}
		}

		/// <summary>
		/// Gets the <see cref="Rule"/> instance that generated the event,
		/// or null if there is a desync.
		/// </summary>
		public Rule Instance {
			// May be null when the rule's uid was not found in the local list.
			get {
				return myInstance;
			}
		}

		/// <summary>
		/// Gets the name of the <see cref="Rule"/> that generated the event.
		/// </summary>
		public string Name {
			get {
				// The name is derived from the index, so it follows the same "rule" plus index
				// form as the collection keys.
				return "rule" + myIndex.ToString();
			}
		}

		/// <summary>
		/// Gets the unique identifier of the rule across session restarts.
		/// </summary>
		public string Uid {
			get {
				return myUid;
			}
		}
	}
}
