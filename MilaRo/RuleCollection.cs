using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace MilaRo {
	/// <summary>
	/// Represents a MilaRo server list
	/// of <see cref="Rule">rule</see> objects.
	/// </summary>
	public class RuleCollection: MilaRoCollectionBase<Rule> {

		RuleEventHandler myRuleCreated;
		RuleEventHandler myRuleUnlinked;
		RuleEventHandler myRuleChanged;

		/// <summary>
		/// Occurs when a created rule has been returned from the server and successfully
		/// inserted into the client rule list. It is during this condition that the
		/// rule may be considered registered.
		/// </summary>
		public event RuleEventHandler RuleCreated {
			add { myRuleCreated += value; }
			remove { myRuleCreated -= value; }
		}
		/// <summary>
		/// A rule has been unlinked 
		/// </summary>
		public event RuleEventHandler RuleUnlinked {
			add { myRuleUnlinked += value; }
			remove { myRuleUnlinked -= value; }
		}
		/// <summary>
		/// A rule has been changed.
		/// </summary>
		public event RuleEventHandler RuleChanged {
			add { myRuleChanged += value; }
			remove { myRuleChanged -= value; }
		}

		/// <summary>
		/// Constructs an empty <see cref="RuleCollection"/>.
		/// </summary>
		internal RuleCollection() {
		}

		/// <summary>
		/// Creates a new <see cref="Rule"/> instance on the server and and inserts
		/// the resulting object into the client instance.
		/// </summary>
		/// <param name="instance"></param>
		/// <note name="EventRegister"><para>At a particular moment during server communication, the
		/// rule object will be registered in the client. However, the inserted rule does not have
		/// the authority to generate any events until the server has confirmed insterion and assigned
		/// a new name to the object.</para>
		/// <para>To subscribe to the <see cref="ObjectRegistered"/> event, it is recommend to register
		/// event handlers through <see cref="RuleCreated"/> instead.</para>
		/// </note>
		public void Add(Rule instance) {
			StringBuilder sb = new StringBuilder();
			sb.Append(instance.Action.ToString().ToLower());
			sb.Append(" ");
			if (instance.Action == RuleActions.Plug) {
				sb.Append(instance.Plugin);
			}
			// The literal "None" marks an unset field, and that clause is then left out of the
			// command.
			if (instance.SourceAddress != "None") {
				sb.Append(" source-address ");
				sb.Append(instance.SourceAddress);
			}
			if (instance.SourcePort != "None") {
				sb.Append(" source-port ");
				sb.Append(instance.SourcePort);
			}
			if (instance.DestinationAddress != "None") {
				sb.Append(" destination-address ");
				sb.Append(instance.DestinationAddress);
			}
			if (instance.DestinationPort != "None") {
				sb.Append(" destination-port ");
				sb.Append(instance.DestinationPort);
			}
			// Every set modifier flag is appended at the end, once, as its lowercase name.
			List<string> modifiers = new List<string>();
			foreach (RuleModifiers m in Enum.GetValues(typeof(RuleModifiers))) {
				if (m != 0 && (instance.Modifiers & m) == m) {
					modifiers.Add(m.ToString().ToLower());
				}
			}
			sb.Append(" ");
			sb.Append(string.Join(" ", modifiers.ToArray()));
			SendServerRequest(sb.ToString(), delegate (object sender, ServerRequestArgs e) {
				try {
					if (instance.Name == null) {
						// A new rule with no name gets the next index, the end of the list, before
						// it is stored under that name.
						instance.SetIndex(InternalList.Count);
					}
					if (e.Response.Document.DocumentElement.Attributes["uid"] != null) {
						instance.Uid = e.Response.Document.DocumentElement.Attributes["uid"].Value;
					}
					InternalList.Add(instance.Name, instance);
					instance.AttachObjectRenameHandler(Rule_Rename);
					SendObjectRegister(instance.Name, instance);
				} catch {
					Remove(instance);
				}
			});
		}

		private void Rule_Rename(object sender, ObjectRenameArgs e) {
			Rule r = (e.Instance as Rule);
			if (r == null) {
				// When the event carries no instance, as from MoveTo, the rule is found under its
				// old name.
				r = InternalList[e.OldName];
			}
			InternalList.Remove(e.OldName);
			List<Rule> list = new List<Rule>(InternalList.Values);
			// Names are "rule" plus the index, so "rule3" gives insert position 3. The list keeps
			// the dictionary's enumeration order, which is assumed to follow index order.
			list.Insert(int.Parse(e.NewName.Replace("rule", "")), r);
			// After the insert every rule whose index no longer matches its position is renumbered
			// and a rename is raised for it, except the moved rule itself.
			for (int i = 0; i < list.Count; i++) {
				if (list[i].RuleIndex != i) {
					int oldIndex = list[i].RuleIndex;
					list[i].SetIndex(i);
					if (oldIndex != list[i].RuleIndex && (!ReferenceEquals(list[i], e.Instance))) {
						SendObjectRename(string.Format("rule{0}", oldIndex), list[i].Name, list[i]);
					}
				}
			}
			// The dictionary is rebuilt because every key is derived from an index that may have
			// changed.
			InternalList.Clear();
			foreach (Rule rr in list) {
				InternalList.Add(rr.Name, rr);
			}
		}

		/// <summary>
		/// Changes the position of a <see cref="Rule"/> in the server
		/// <see cref="RuleCollection"/> list.
		/// </summary>
		/// <param name="oldIndex"></param>
		/// <param name="newIndex"></param>
		public void MoveTo(int oldIndex, int newIndex) {
			SendServerRequest(string.Format("rule move {0} {1}", oldIndex, newIndex), delegate(object sender, ServerRequestArgs e) {
				// The local reorder runs only after the server accepts the move, and with a null
				// instance so the rule is found by its old name.
				Rule_Rename(this, new ObjectRenameArgs("rule" + oldIndex.ToString(), "rule" + newIndex.ToString(), null));
			});
		}

		/// <summary>
		/// Removes the rule at the specified index from the server list.
		/// </summary>
		/// <param name="index"></param>
		public void Remove(int index) {
			// Throws KeyNotFoundException when no rule has that index.
			Rule r = InternalList["rule" + index.ToString()];
			Remove(r);
		}
		/// <summary>
		/// Removes the specified rule from the server list.
		/// </summary>
		/// <param name="instance"></param>
		public void Remove(Rule instance) {
			// The server addresses rules by position, so RuleIndex must be current when this is
			// called.
			SendServerRequest(string.Format("rule unlink {0}", instance.RuleIndex), delegate(object sender, ServerRequestArgs e) {
				InternalList.Remove(instance.Name);
				SendObjectUnregister(instance.Name, instance);
				instance.DetachServerRequestHandler();
				Rule[] array = new Rule[InternalList.Count];
				InternalList.Values.CopyTo(array, 0);
				// Removing a rule leaves a gap; the rules after it shift down one, and each one
				// renamed raises a rename event.
				for (int i = 0; i < array.Length; i++) {
					if (array[i].RuleIndex != i) {
						int oldIndex = array[i].RuleIndex;
						array[i].SetIndex(i);
						if (oldIndex != array[i].RuleIndex) {
							SendObjectRename(string.Format("rule{0}", oldIndex), array[i].Name, array[i]);
						}
					}
				}
				RebuildKeys();
			});
		}

		/// <summary>
		/// Requests and loads a list of rules from the server into this <see cref="RuleCollection"/>,
		/// overwriting any existing entries in the collection.
		/// </summary>
		public void List() {
			SendServerRequest("rule serialize", delegate (object sender, ServerRequestArgs e) {
				LoadList(e.Response.Document.DocumentElement);
			});
		}

		/// <summary>
		/// Gets the <see cref="Rule"/> in the server list at the specified index.
		/// </summary>
		public Rule this [int index] {
			get {
				return BaseGetObject(string.Format("rule{0}", index));
			}
		}

		/// <summary>
		/// Gets the <see cref="Rule"/> in the server list with the specified Uid. 
		/// If the specified Uid does not exist, null value is returned.
		/// </summary>
		public override Rule this [string uid] {
			get {
				Rule[] array = new Rule[InternalList.Count];
				InternalList.Values.CopyTo(array, 0);
				// Lookup by uid is a linear scan; with duplicate uids the first match wins.
				for (int i = 0; i < InternalList.Count; i++) {
					if (array[i].Uid == uid) {
						return array[i];
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Loads data from an array of rule elements.
		/// </summary>
		/// <param name="element"></param>
		protected override void LoadList (XmlElement element) {
			if (element == null) {
				return;
			}
			// Position in the serialized list is the authority: child i becomes "rule" plus i
			// whatever index it had before.
			for (int i = 0; i < element.ChildNodes.Count; i++) {
				XmlElement ruleElement = element.ChildNodes[i] as XmlElement;
				// create a name
				string name = string.Format("rule{0}", i);
				// attempt to retrieve the uid
				string uid = ruleElement.Attributes["uid"].Value;
				// find the rule by uid
				Rule r = null;
				// Matching by uid reuses the existing instance so references held by callers stay
				// valid.
				foreach (Rule rr in InternalList.Values) {
					if (rr.Uid == uid) {
						r = rr;
					}
				}
				// if we did not find it, request it by the index cached name
				if (r == null) {
					// Without a uid match, the rule is looked up by its index-based name in the
					// shared object list.
					r = SendObjectRequest(name);
				}
				if (r == null) {
					r = new Rule(i);
					((IHintLoadable)r).LoadFromCachedXml(ruleElement);
					r.AttachObjectRenameHandler(Rule_Rename);
					SendObjectRegister(name, r);
				} else {
					r.SetIndex(i);
					((IHintLoadable)r).LoadFromCachedXml(ruleElement);
				}
				InternalList[name] = r;
			}
			// Entries at positions past the end of the reply are no longer on the server.
			for (int i = element.ChildNodes.Count; InternalList.Count > element.ChildNodes.Count; i++) {
				InternalList.Remove(string.Format("rule{0}", i));
			}
		}

		internal void Server_Event(object sender, WatchEventArgs e) {
			EventMessage em = e.Message as EventMessage;
			switch (em.Code) {
				case WatchCodes.Action:
					int newIndex = int.Parse(e.Message.Document.DocumentElement.ChildNodes[0].Attributes["index"].Value);
					// get the uid of the new rule
					string newUid = e.Message.Document.DocumentElement.ChildNodes[0].Attributes["uid"].Value;
					// create a rule instance and fill it from the event xml data
					Rule created = new Rule(newIndex);
					((IHintLoadable)created).LoadFromCachedXml(e.Message.Document.DocumentElement.ChildNodes[0] as XmlElement);
					// insert our new rule into the list; the rules from its index on move down one
					foreach (Rule moved in InternalList.Values) {
						if (moved.RuleIndex >= newIndex) {
							moved.SetIndex(moved.RuleIndex + 1);
						}
					}
					RebuildKeys();
					InternalList[created.Name] = created;
					created.AttachObjectRenameHandler(Rule_Rename);
					// register it in the object list
					SendObjectRegister(created.Name, created);
					OnRuleCreated(new RuleEventArgs(newIndex, newUid, created));
					break;
				case WatchCodes.Unlink:
					int delIndex = int.Parse(e.Message.Document.DocumentElement.ChildNodes[0].Attributes["index"].Value);
					string delUid = e.Message.Document.DocumentElement.ChildNodes[0].Attributes["uid"].Value;
					// find the deleted object in our list
					Rule victim = FindRuleByUid(delUid);
					// Subscribers are told before the local removal, and get a null instance if
					// the uid is unknown.
					OnRuleUnlinked(new RuleEventArgs(delIndex, delUid, victim));
					if (victim != null) {
						InternalList.Remove(victim.Name);
						SendObjectUnregister(victim.Name, victim);
						victim.DetachServerRequestHandler();
					}
					// A full reload follows so the remaining indices match the server after the
					// gap is closed.
					List();
					break;
				case WatchCodes.Data:
					// A ruleset payload updates rules by position and re-keys them; a single rule
					// payload carries its own index.
					if (e.Message.Document.DocumentElement.ChildNodes[0].Name == "ruleset") {
						XmlElement ruleset = e.Message.Document.DocumentElement.ChildNodes[0] as XmlElement;
						for (int i = 0; i < ruleset.ChildNodes.Count; i++) {
							XmlElement ruleElem = ruleset.ChildNodes[i] as XmlElement;
							string uid = ruleElem.Attributes["uid"].Value;
							Rule rule = FindRuleByUid(uid);
							// Rules whose uid is unknown are skipped; no new instance is created
							// here.
							if (rule != null) {
								rule.SetIndex(i);
								((IHintLoadable)rule).LoadFromCachedXml(ruleElem);
								OnRuleChanged(new RuleEventArgs(rule.RuleIndex, uid, rule));
							}
						}
						RebuildKeys();
					} else if (e.Message.Document.DocumentElement.ChildNodes[0].Name == "rule") {
						XmlElement r = e.Message.Document.DocumentElement.ChildNodes[0] as XmlElement;
						int i = int.Parse(r.Attributes["index"].Value);
						string uid = r.Attributes["uid"].Value;
						Rule rule = FindRuleByUid(uid);
						if (rule != null) {
							rule.SetIndex(i);
							((IHintLoadable)rule).LoadFromCachedXml(r);
							OnRuleChanged(new RuleEventArgs(rule.RuleIndex, uid, rule));
						}
					}
					break;
			}
		}

		/// <summary>
		/// The keys are derived from the indices, so they are rebuilt after the indices change.
		/// </summary>
		private void RebuildKeys() {
			Rule[] rules = new Rule[InternalList.Count];
			InternalList.Values.CopyTo(rules, 0);
			InternalList.Clear();
			foreach (Rule rule in rules) {
				InternalList[rule.Name] = rule;
			}
		}

		private Rule FindRuleByUid (string uid) {
			Rule[] array = new Rule[InternalList.Count];
			InternalList.Values.CopyTo(array, 0);
			for (int i = 0; i < array.Length; i++) {
				Rule r = array[i];
				if (r.Uid == uid) {
					return r;
				}
			}
			return null;
		}

		/// <summary>
		/// Raises the <see cref="RuleCreated"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnRuleCreated(RuleEventArgs e) {
			if (myRuleCreated != null) {
				myRuleCreated(this, e);
			}
		}
		/// <summary>
		/// Raises the <see cref="RuleUnlinked"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnRuleUnlinked(RuleEventArgs e) {
			if (myRuleUnlinked != null) {
				myRuleUnlinked(this, e);
			}
		}
		/// <summary>
		/// Raises the <see cref="RuleChanged"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnRuleChanged(RuleEventArgs e) {
			if (myRuleChanged != null) {
				myRuleChanged(this, e);
			}
		}
	}
}
