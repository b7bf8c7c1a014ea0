/*
 * Holds statistics loaded from an XML element together with the start and end times of the span
 * they cover.
 */
using System;

namespace MilaRo
{
	public class AggregatedStatisticsData : StatisticsData
	{
		private DateTime myStart;
		private DateTime myEnd;

		public AggregatedStatisticsData(DateTime start, DateTime end, System.Xml.XmlElement element)
			: base(element)
		{
			myStart = start;
			myEnd = end;
		}
		public DateTime Start
		{
			get {
				return myStart;
			}
		}
		public DateTime End
		{
			get {
				return myEnd;
			}
		}
	}
}
