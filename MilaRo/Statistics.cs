/*
 * Caches aggregated server statistics per time range, keyed by the range's start and end as Unix
 * timestamps. The protected GetAggregatedData looks a range up in the sorted cache and otherwise
 * sends a list command whose response handler fills the returned object. The public overload
 * splits a long range into day ranges and also warms the cache with hourly ranges. A background
 * thread started by the constructor evicts stale entries, and every access to the cache locks on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;

namespace MilaRo {
    public class Statistics : MilaRoObjectBase {
        /// <summary>
        /// ConvertToUnixTimestamp converts its input to UTC before subtracting this epoch.
        /// ConvertFromUnixTimestamp adds seconds to it without converting back.
        /// </summary>
        private static DateTime UnixEpoch = new DateTime(1970, 1, 1);

        public static DateTime ConvertFromUnixTimestamp(int timestamp) {
            return UnixEpoch.AddSeconds(timestamp);
        }

        public static int ConvertToUnixTimestamp(DateTime date) {
            // The int cast drops fractional seconds.
            return (int)(date.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }

        public virtual void DispatchWatchEvent(WatchEventArgs e) {
        }

        /// <summary>
        /// Sets each variable to 1 in the current clock-hour range, in today's range, and in every
        /// cached range whose key has an empty end. For example, at 14:30 the first two ranges are
        /// 14:00 to 15:00 and today 00:00 to tomorrow 00:00, each fetched or taken from the cache.
        /// </summary>
        protected virtual void IncVariables(List<string> variables) {
            if (variables.Count > 0) {
                DateTime now = DateTime.Now;
                DateTime time = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
                List<StatisticsData> result = new List<StatisticsData>();
                result.Add(GetAggregatedData(time, time.AddHours(1), false));
                result.Add(GetAggregatedData(time.Date, time.Date.AddDays(1), false));

                foreach (string key in Keys) {
                    // Keys always contain a colon, so index 1 is the end part; an empty end means
                    // an open-ended range.
                    if (key.Split(':')[1] == "") {
                        result.Add(GetValueByKey(key));
                    }
                }

                foreach (string variable in variables) {
                    foreach (StatisticsData stats in result) {
                        stats[variable] = 1;
                    }
                }
            }
        }

        //Key is StartDateTimeInTimestamp:EndDateTimeInTimestamp for aggregation data
        protected SortedDictionary<string, StatisticsData> myItems;

        /// <summary>
        /// The cleaner runs as a background thread, so it does not keep the process alive; Cleanup
        /// aborts it.
        /// </summary>
        protected internal Statistics() {
            myItems = new SortedDictionary<string, StatisticsData>();
            myCacheCleaner = new System.Threading.Thread(ClearOldStats);
            myCacheCleaner.Name = "Clear Old Stats in Statistics";
            myCacheCleaner.IsBackground = true;
            myCacheCleaner.Start();
        }

        System.Threading.Thread myCacheCleaner;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it while the cleaner removes
        /// entries.
        /// </summary>
        public string[] Keys {
            get {
                lock (myItems) {
                    string[] result = new string[myItems.Count];
                    myItems.Keys.CopyTo(result, 0);
                    return result;
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a key the cleaner evicted after the caller read Keys.
        /// </summary>
        public StatisticsData GetValueByKey(string key) {
            lock (myItems) {
                return myItems[key];
            }
        }

        /// <summary>
        /// Every 15 minutes removes entries with no timestamp or one older than 30 * 60 = 1800
        /// seconds; keys are collected first because removal during enumeration would throw, and
        /// the cache is locked against callers that add to it meanwhile.
        /// </summary>
        private void ClearOldStats() {
            List<string> oldStats = new List<string>();
            System.Threading.Thread.Sleep(15 * 60 * 1000);
            while (true) {
                lock (myItems) {
                    foreach (string key in myItems.Keys) {
                        if (myItems[key].Timestamp == 0 || (ConvertToUnixTimestamp(DateTime.Now) - myItems[key].Timestamp) > 30 * 60) {
                            //It has to be old so put it away for now
                            oldStats.Add(key);
                        }
                    }
                    foreach (string key in oldStats) {
                        myItems.Remove(key);
                    }
                }

                oldStats.Clear();

                System.Threading.Thread.Sleep(15 * 60 * 1000);
            }
        }

        protected internal override string PluginNamespace {
            get {
                return "milaro";
            }
        }

        public override void Cleanup() {
            base.Cleanup();
            lock (myItems) {
                myItems.Clear();
            }
            // Aborting ends the cleaner's endless loop; base.Cleanup has already dropped the
            // handler and queue.
            myCacheCleaner.Abort();
        }

        /// <summary>
        /// MinValue on either side leaves that part of the key blank. For example, start 100 and
        /// end 200 give "100:200" and an open end gives "100:"; for this class the command is then
        /// "list milaro:stats* 0 100:200 1".
        /// </summary>
        protected virtual StatisticsData GetAggregatedData(DateTime start, DateTime end) {
            StatisticsData result = new StatisticsData();
            string key = "";
            if (start != DateTime.MinValue) { key += ConvertToUnixTimestamp(start).ToString(); }
            key += ":";
            if (end != DateTime.MinValue) { key += ConvertToUnixTimestamp(end).ToString(); }

            StatisticsData cached = null;
            lock (myItems) {
                myItems.TryGetValue(key, out cached);
            }
            if (cached != null) {
                result = cached;
            } else {
                string command = string.Format("list " + (PluginNamespace != null ? PluginNamespace + ":" : "") + "stats* 0 {0} 1", key);
                // During a transaction or while detached, the handler has not run by the time
                // result is cached and returned, so the cache holds an empty object that fills in
                // later.
                SendServerRequest(command,
                    delegate(object sender, ServerRequestArgs e) {
                        if (e.Response.Document.DocumentElement != null && e.Response.Document.DocumentElement["persisted-statistics"] != null) {
                            // Each persisted record becomes one AggregatedStatisticsData for the
                            // range.
                            foreach (XmlElement persisted in e.Response.Document.DocumentElement["persisted-statistics"].ChildNodes) {
                                result.Add(new AggregatedStatisticsData(start, end, persisted));
                            }
                        }
                        // Live data from the response root is added only for ranges that are
                        // open-ended or still running.
                        if (end == DateTime.MinValue || end > DateTime.Now) {
                            if (e.Response.Document.DocumentElement != null) {
                                result.Add(new AggregatedStatisticsData(start, end, e.Response.Document.DocumentElement));
                            }
                        }
                    },
                    true
                );
                AddToMyItems(key, result, start, end);
            }

            return result;
        }

        /// <summary>
        /// This method is here so if you don't want to save the data in this object but in a derived one just make this empty
        /// </summary>
        /// <param name="key">The key that contains start and end time</param>
        /// <param name="data">The object that contains the data for the aggregated values</param>
        /// <param name="start">The starting point of the records</param>
        /// <param name="end">The end point of the records</param>
        protected virtual void AddToMyItems(string key, StatisticsData data, DateTime start, DateTime end)
        {
            // Ranges open on either side are never cached. Add throws ArgumentException if the key
            // is already present.
            if (start != DateTime.MinValue && end != DateTime.MinValue) {
                lock (myItems) {
                    myItems.Add(key, data);
                }
            }
        }

        //These are all utility functions that use the low level GetAggregatedData
        public virtual StatisticsData GetAggregatedData(DateTime start, DateTime end, bool forcecache) {

            // With forcecache, the range is split into whole-day requests from start up to today's
            // midnight, then one request from there to end, or to tomorrow's midnight when end is
            // open. For example, with start two days ago at 00:00 and now 14:30, the requests
            // cover day -2 to day -1, day -1 to today, then today to tomorrow, all added into one
            // result.
            StatisticsData result = new StatisticsData();
            if (forcecache) {
                DateTime now = DateTime.Now;
                DateTime time = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
                while (start < time.Date && (end == DateTime.MinValue || start < end)) {
                    DateTime temp = start.AddDays(1);
                    result.Add(GetAggregatedData(start, temp));
                    start = temp;
                }

                result.Add(GetAggregatedData(start, (end == DateTime.MinValue ? time.Date.AddDays(1) : end)));

                //This will get the by the hour stats here

                if (end == DateTime.MinValue) {
                    // Open-ended calls also cache the current clock hour and the 22 hours before
                    // it, as Hours runs from -1 down to -22. That makes 23 hourly ranges, whose
                    // results are discarded and kept only in the cache.
                    GetAggregatedData(time, time.AddHours(1));
                    for (double Hours = -1; Hours > -23; Hours--) {
                        DateTime temp = time.AddHours(-1);
                        GetAggregatedData(temp, time);
                        time = temp;
                    }
                }
            } else {
                // Without forcecache, the range is passed through unchanged.
                result = GetAggregatedData(start, end);
            }
            return result;
        }
    }
}
