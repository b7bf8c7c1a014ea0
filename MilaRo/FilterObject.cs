using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace MilaRo
{
	/// <summary>
	/// Represents a filter object used by Blackboard filter rules.
	/// </summary>
	/// <remarks>FilterObject maintains an expandable list list of FilterObject.EntryData structures
	/// that contain the read-only data for each item contained in the filter.  To modify a filter object,
	/// filter items must be added and removed off of the service using the provided interface.</remarks>
	public class FilterObject : MilaRoObjectBase, IHintLoadable, IEnumerable<FilterObject.EntryData>
	{
		private FilterObjectTypes			myType;
		private List<EntryData>				myEntries;

		/// <summary>
		/// Initializes a new unused filter object with no name to use when adding a new
		/// filter object to the core.
		/// </summary>
		public FilterObject() : base()
		{
			myEntries = new List<EntryData>();
			myName = null;
		}

		/// <summary>
		/// Initializes a new FilterObject with a name attribute.
		/// </summary>
		/// <param name="name">The name of the filter item.</param>
		public FilterObject(string name)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			myName = name;
			myEntries = new List<EntryData>();
		}

		/// <summary>
		/// Initializes a new FilterObject of a specified type without a name.
		/// </summary>
		/// <param name="type">The type of the filter item</param>
		public FilterObject(FilterObjectTypes type)
			: this()
		{
			// Zero and Unknown both mean no type, and neither is accepted here.
			if ((type == 0) || (type == FilterObjectTypes.Unknown))
			{
				throw new ArgumentException("Invalid object type.", "type");
			}
			myType = type;
			myName = null;
		}

		/// <summary>
		/// Initializes a new FilterObject with a specified type and a name attribute.
		/// </summary>
		/// <param name="type">The type of the filter item</param>
		/// <param name="name">The name of the filter item.</param>
		public FilterObject(FilterObjectTypes type, string name)
			: this(name)
		{
			if ((type == 0) || (type == FilterObjectTypes.Unknown))
			{
				throw new ArgumentException("Invalid object type.", "type");
			}
			myType = type;
		}

		public virtual FilterObjectTypes FilterObjectType
		{
			get { return myType; }
			set
			{
				// The type can be set once, while it is still Unknown; after that any assignment
				// throws NotSupportedException.
				if (myType == FilterObjectTypes.Unknown)
				{
					myType = value;
				}
				else
				{
					throw new System.NotSupportedException();
				}
			}
		}

		public override string Name
		{
			get { return base.Name; }
			set
			{
				// A detached object only changes its local name; an attached one renames on the
				// core first.
				if (!IsAttached)
				{
					myName = value;
					return;
				}

				// The doubled braces give a literal "{0}" in the command instead of the current
				// name, so only the new name is substituted.
				string reqstr = String.Format("rename {{0}} {1}", myName, value);
				
				SendServerRequest(
					reqstr,
					new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
					{
						// Registries are re-keyed while myName still holds the old name, so the
						// rename can find the old entry before the name changes.
						SendObjectRename(myName, value, this);
						myName = value;
					}),
				true);
			}
		}

		public override string Description
		{
			get { return base.Description; }
			set
			{
				string reqstr = String.Format("rename {{0}} description: {1}", myName, QuoteArgument(value));
				SendServerRequest(reqstr,
					new ServerResponseHandler(
						delegate(object sender, ServerRequestArgs e)
						{
							myDescription = value;
						}));
			}
		}

		protected internal override void GetInstance(string name)
		{
			SendServerRequest(String.Format("serialize {0}", name),
				new ServerResponseHandler(delegate(object sender, ServerRequestArgs e)
				{
					LoadAttributes(e.Response.Document.DocumentElement);
				}));
		}

		/// <summary>
		/// Rejects anything that is not an "object" element with a non-empty name attribute.
		/// </summary>
		protected override void LoadAttributes(XmlElement element)
		{
			if ((element == null) || (element.Name != "object") || 
				element.Attributes["name"] == null || "" == element.Attributes["name"].Value)
			{
				throw new ArgumentException("Invalid filter object serialization.");
			}

			// The entries are rebuilt from scratch, so reloading never duplicates them.
			myEntries.Clear();

			base.LoadAttributes(element);
			myName = element.Attributes["name"].Value;

			if (element["description"] != null)
			{
				myDescription = element["description"].InnerText;
			}
			else
			{
				myDescription = "";
			}
			
			if (element.Attributes["type"] != null)
			{
				// Type names are matched without regard to case; an unknown or missing type
				// becomes Unknown instead of failing the load.
				try { myType = (FilterObjectTypes)Enum.Parse(typeof(FilterObjectTypes), element.Attributes["type"].Value, true); }
				catch (Exception) { myType = FilterObjectTypes.Unknown; }
			}
			else { myType = FilterObjectTypes.Unknown; }

			foreach (XmlElement child in element.SelectNodes("entry"))
			{
				FilterObjectTypes entryType;
				if (child.Attributes["class"] != null)
				{
					try { entryType = (FilterObjectTypes)Enum.Parse(typeof(FilterObjectTypes), child.Attributes["class"].Value, true); }
					catch (Exception) { entryType = FilterObjectTypes.Unknown; }
				}
				else
				{
					entryType = FilterObjectTypes.Unknown;
				}

				// The entry text is kept verbatim as the entry name.
				myEntries.Add(new EntryData(entryType, child.InnerText));
			}
		}

		/// <summary>
		/// Gets the number of elements in the filter object.
		/// </summary>
		public int EntryCount
		{
			get { return myEntries.Count; }
		}

		/// <summary>
		/// Retrieves a filter object entry.
		/// </summary>
		/// <param name="index">The index of the item to get.</param>
		/// <returns>An entrydata item corresponding to the entry index.</returns>
		public EntryData GetEntry(int index)
		{
			return myEntries[index];
		}
        
		/// <summary>
		/// Adds an entry to the filter object from text data.
		/// </summary>
		/// <param name="data">The text data to add.  For IP addresses or CIDR entries,
		/// use either an IP, domain, regular expression, or a filter object defined
		/// formatting, instead of explicity specifying the type of the IP to add.</param>
		public void AddEntry(string data)
		{
			// Entries added from text are stored locally as Unknown, because their class is not
			// returned in the reply.
			SendServerRequest(String.Format("add {{0}} {1}", Name, data),
				 new ServerResponseHandler(
					delegate(object sender, ServerRequestArgs e)
					{
						myEntries.Add(new EntryData(FilterObjectTypes.Unknown, data));
					}));
		}

		/// <summary>
		/// Adds an entry to the filter object from a filter object instance.
		/// </summary>
		/// <param name="instance">The filter object to add.  The instance is merged
		/// into the filter object by reference, so as to not check for duplicates.</param>
		public void AddEntry(FilterObject instance)
		{
			SendServerRequest(String.Format("add {{0}} {1}", Name, instance.Name),
				new ServerResponseHandler(
					delegate(object sender, ServerRequestArgs e)
					{
						myEntries.Add(new EntryData(instance.FilterObjectType, instance.Name));
					}));
		}

		/// <summary>
		/// Removes the specified text data from the filter object.
		/// Case sensitivity is not assumed, and duplicates are checked for.
		/// </summary>
		/// <param name="data">The text data to remove.</param>
		public void RemoveEntry(string data)
		{
			SendServerRequest(String.Format("del {{0}} {1}", Name, data),
				 new ServerResponseHandler(
					 delegate(object sender, ServerRequestArgs e)
					 {
						 EntryData entry = null;
						 foreach (EntryData d in myEntries)
						 {
							 // The comparison is ordinal and case-sensitive, and only the first
							 // matching entry is removed locally, even when duplicates exist.
							 if (d.Name == data)
							 {
								 entry = d;
								 break;
							 }
						 }

						 if (entry != null)
						 {
							 myEntries.Remove(entry);
						 }
					 }));
		}

		/// <summary>
		/// Removes the specified filter object from the filter object.
		/// Case sensitivity is not assumed, and duplicates are checked for.
		/// </summary>
		/// <param name="instance">The instance of the filter object to remove.</param>
		public void RemoveEntry(FilterObject instance)
		{
			SendServerRequest(String.Format("del {{0}} {1}", Name, instance.Name),
				new ServerResponseHandler(
					delegate(object sender, ServerRequestArgs e)
					{
						EntryData entry = null;
						foreach (EntryData d in myEntries)
						{
							if (d.Name == instance.Name)
							{
								entry = d;
								break;
							}
						}

						if (entry != null)
						{
							myEntries.Remove(entry);
						}
					}));
		}

		void IHintLoadable.LoadFromCachedXml(XmlElement element)
		{
			this.LoadAttributes(element);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return myEntries.GetEnumerator();
		}

		IEnumerator<EntryData> IEnumerable<EntryData>.GetEnumerator()
		{
			return myEntries.GetEnumerator();
		}

		/// <summary>
		/// A read-only snapshot of one entry; only this assembly can create one.
		/// </summary>
		public class EntryData
		{
			private FilterObjectTypes		myType;
			private string					myName;

			internal EntryData(FilterObjectTypes type, string name)
			{
				myType = type;
				myName = name;
			}

			public FilterObjectTypes Type
			{
				get { return myType; }
			}

			public string Name
			{
				get { return myName; }
			}
		}
	}
}
