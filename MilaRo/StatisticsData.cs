using System;
using System.Xml;
using System.Collections.Generic;

namespace MilaRo
{
	/// <summary>
	/// Keyed store of named counters that can be merged, enumerated by name and reloaded from
	/// cached XML through IHintLoadable.
	/// </summary>
	public class StatisticsData : IEnumerable<string>, IHintLoadable
	{
		private Dictionary<string, ulong> myStats;
		private int myTimestamp;

		/// <summary>
		/// Populates the data store with necessary components
		/// </summary>
		public StatisticsData()
		{
			myStats = new Dictionary<string, ulong>();
			UpdateTimeStamp();
		}

		public StatisticsData(XmlElement element) : this()
		{
			LoadData(element);
		}
		
		/// <summary>
		/// Plugin reference for loading cached hints
		/// </summary>
		protected virtual string PluginNamespace
		{
			get
			{
				return "milaro";
			}
		}

		/// <summary>
		/// Timestamp for this data store
		/// </summary>
		public int Timestamp
		{
			get {
				return myTimestamp;
			}
		}
		
		/// <summary>
		/// Array of stored stat names
		/// </summary>
		public Dictionary<string, ulong>.KeyCollection Keys
		{
			get {
				return myStats.Keys;
			}
		}
		
		/// <summary>
		/// Array of stored values 
		/// </summary>
		public Dictionary<string, ulong>.ValueCollection Values
		{
			get {
				return myStats.Values;
			}
		}

		/// <summary>
		/// Individually gets or sets a particular statistic from 
		/// the data store.
		/// </summary>
		public ulong this [string name]
		{
			get {
				// A missing name reads as zero and is never added, yet the timestamp still moves.
				ulong value = 0;
				if (myStats.ContainsKey(name))
				{
					value = myStats[name];
				}
				UpdateTimeStamp();
				return value;
			}
			set {
				// The setter accumulates rather than replaces: setting 5 then 3 on one name leaves
				// 8. Overflow past ulong.MaxValue wraps silently outside a checked context.
				if (myStats.ContainsKey(name))
				{
					myStats[name] += value;
				}
				else
				{
					myStats.Add(name, value);
				}
				UpdateTimeStamp();
			}
		}

		private void UpdateTimeStamp()
		{
			myTimestamp = Statistics.ConvertToUnixTimestamp(System.DateTime.Now);
		}

		/// <summary>
		/// Adds two statistic data stores together.
		/// </summary>
		public void Add(StatisticsData add)
		{
			if (add == null)
			{
				throw new ArgumentNullException("add");
			}
			// An empty source returns early and leaves the timestamp unchanged.
			if (add.myStats.Count == 0)
			{
				return;
			}
			// Keys only in the other store are copied; shared keys are summed, e.g. 4 plus 6 gives
			// 10.
			foreach (string key in add.myStats.Keys)
			{
				if (myStats.ContainsKey(key))
				{
					myStats[key] += add.myStats[key];
				}
				else
				{
					myStats[key] = add.myStats[key];
				}
			}
			UpdateTimeStamp();
		}
		
		IEnumerator<string> IEnumerable<string>.GetEnumerator()
		{
			return myStats.Keys.GetEnumerator();
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return myStats.Keys.GetEnumerator();
		}

		void IHintLoadable.LoadFromCachedXml(XmlElement element)
		{
			LoadData(element);
		}

		/// <summary>
		/// Loads data from a xml
		/// </summary>
		public void LoadData(XmlElement data)
		{
			// Reset stats...
			myStats.Clear();
			UpdateTimeStamp();
			// Every child must be an element, or the cast fails. Dictionary.Add throws on a
			// repeated name, and ulong.Parse throws on text that is not an unsigned integer.
			foreach(XmlElement node in data.ChildNodes)
			{
				// Process child nodes...
				if (node.Name != "persisted-statistics" && node.Name != "variable")
				{
					// Add it.
					myStats.Add(node.Name + '-' + (node.Attributes["action"] != null ? node.Attributes["action"].Value : "none"), ulong.Parse(node.InnerText));
				}
				// A "variable" node is stored under its name attribute, which must be present. Any
				// other node is stored as its tag, a dash and its action, e.g. "bytes-none" when
				// there is no action.
				if(node.Name == "variable")
				{
					myStats.Add(node.Attributes["name"].Value, ulong.Parse(node.InnerText));
				}
			}
		}
	}
}
