/*
 * A timeline whose one added setting is the list of calendar ids it shows. The list is kept in the
 * base Properties under the property's own name and read back through GetPropertyValueOrDefault,
 * so a timeline where it was never set gives that call's default.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        /// <summary>
        /// The ids of the calendars the timeline shows.
        /// </summary>
        public string[] CalendarsToShow
        {
            get => this.GetPropertyValueOrDefault<string[]>(nameof(this.CalendarsToShow));
            set => this.Properties[nameof(this.CalendarsToShow)] = value;
        }
    }
}
