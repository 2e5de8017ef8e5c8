/*
 * Keeps a calendar timeline's settings in the base Timeline's Properties store, keyed by property
 * name. Each getter reads the stored value and, if it comes back null, writes a default through
 * its setter, so the first read stores an empty list or false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    // Timeline represents configured calendar in ManicTime client
    public class OutlookCalendarTimeline : Timeline
    {
        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) 
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
        
        public List<OutlookCalendar> OutlookCalendars
        {
            get => this.GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(this.OutlookCalendars)) ?? (this.OutlookCalendars = new List<OutlookCalendar>());
            set => this.Properties[nameof(this.OutlookCalendars)] = value;
        }

        public bool UseCategories
        {
            // Reading as bool? lets null mean no stored value, which is what triggers storing the
            // false default.
            get => this.GetPropertyValueOrDefault<bool?>(nameof(this.UseCategories)) ?? (this.UseCategories = false);
            set => this.Properties[nameof(this.UseCategories)] = value;
        }
    }
}
