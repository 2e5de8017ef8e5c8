/*
 * Defines a timeline type whose calendar settings and cached sign-in data are kept in the base
 * Timeline's Properties store, read through GetPropertyValueOrDefault and written through the
 * Properties indexer. Each property pairs a getter and setter keyed by StringDecoder.Decode
 * results, and the class holds no fields of its own, so that store is its only state.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarTimeline : Timeline
	{
		public int Color
		{
			// The getter and setter look up keys through separate StringDecoder.Decode calls, so a value set here
			// is read back only if both calls give the same key.
			get { return GetPropertyValueOrDefault<int>(StringDecoder.Decode(32030)); }
			set { Properties[StringDecoder.Decode(32706)] = value; }
		}
		public string AccessToken
		{
			get { return GetPropertyValueOrDefault<string>(StringDecoder.Decode(32303)); }
			set { Properties[StringDecoder.Decode(32357)] = value; }
		}
		public int[] SerializedTokenCache
		{
			// The token cache is held here as an int array, not as bytes.
			get { return GetPropertyValueOrDefault<int[]>(StringDecoder.Decode(32328)); }
			set { Properties[StringDecoder.Decode(32437)] = value; }
		}
		public string ValidUntilUtc
		{
			// Stored as a string rather than a date, so any time comparison must parse it first.
			get { return GetPropertyValueOrDefault<string>(StringDecoder.Decode(32408)); }
			set { Properties[StringDecoder.Decode(32492)] = value; }
		}
		public string SerializedTokenCacheFormat
		{
			get { return GetPropertyValueOrDefault<string>(StringDecoder.Decode(32510)); }
			set { Properties[StringDecoder.Decode(31036)] = value; }
		}
		
		public string ExchangeCalendarId
		{
			get { return GetPropertyValueOrDefault<string>(StringDecoder.Decode(31006));  }
			set { Properties[StringDecoder.Decode(31085)] = value;  }
		} 
		
		
		/// <summary>
		/// All arguments go to the base constructor unchanged; getDefaultDisplayName is the
		/// callback the base uses to name the timeline.
		/// </summary>
		public ExchangeCalendarTimeline(
			TimelineType timelineType,
			string typeName, 
			string genericTypeName,
			Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
