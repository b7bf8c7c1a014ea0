/*
 * Carries one thread's connection-tracking data for the msnp plugin: its creation time, handles,
 * master flag and statistics. The fields start at neutral defaults and are filled by LoadData, to
 * which the cached-XML hook simply delegates. Each load overwrites only the parts present in the
 * msnp-conntrack element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo.Plugins.Msnp
{
    public class MsnpThreadData : IPluginData, IHintLoadable
    {
        private int myThread;
        private DateTime myCreation;
        private List<string> myHandles;
        private StatisticsData myStatistics;

        private bool myIsMaster;

        /// <summary>
        /// Creation starts at DateTime.MinValue and IsMaster at false until a load supplies them.
        /// </summary>
        internal MsnpThreadData(int thread)
        {
            myThread = thread;
            myStatistics = new StatisticsData();
            myHandles = new List<string>();
            myCreation = DateTime.MinValue;
            myIsMaster = false;
        }

        public int Thread
        {
            get { return myThread; }
        }

        public string PluginName
        {
            get { return "msnp"; }
        }

        public string[] Handles
        {
            // Returns a new array on each call, so callers cannot change the stored handles
            // through it.
            get { return myHandles.ToArray(); }
        }

        public StatisticsData Statistics
        {
            get { return myStatistics; }
        }

        public DateTime Creation
        {
            get { return myCreation; }
        }

        public bool IsMaster
        {
            get { return myIsMaster; }
        }

        public void LoadData(XmlElement element)
        {
            // Without an msnp-conntrack child, the call changes nothing.
            if (element["msnp-conntrack"] != null)
            {
                // Creation is read as whole seconds since the Unix epoch, treated as UTC and
                // converted to local time; for example, 86400 is exactly one day after the epoch.
                // A non-numeric value makes int.Parse throw.
                if (element["msnp-conntrack"].Attributes["creation"] != null)
                   myCreation = new DateTime(1970, 1, 1, 0, 0, 0).Add(new TimeSpan(0, 0,
                                                                 int.Parse(element["msnp-conntrack"].Attributes["creation"].Value)
                                                                 )).ToLocalTime();

                // Only the exact value "1" sets the flag, and any other reported value clears it.
                if (element["msnp-conntrack"].Attributes["master"] != null)
                    myIsMaster = element["msnp-conntrack"].Attributes["master"].Value == "1";
   
                XmlNodeList handles = element.SelectNodes("msnp-conntrack/handle");
                // Handles are replaced, not merged, on every load that has the element.
                myHandles.Clear();
                foreach (XmlElement handle in handles)
                {
                    myHandles.Add(handle.InnerText);
                }

                XmlElement stats = element.SelectSingleNode("msnp-conntrack/statistics") as XmlElement;
                // Statistics keep their previous values when the statistics element is absent.
                if (stats != null)
                {
                    myStatistics.LoadData(stats);
                }
            }

        }

        void IHintLoadable.LoadFromCachedXml(XmlElement element)
        {
            LoadData(element);
        }
    }
}
