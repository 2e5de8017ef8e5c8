/*
 * Converts Google Calendar events for a time range into activities grouped by calendar. GetEvents
 * waits on the calendar service, then creates one group for each returned calendar through the
 * supplied factory. It maps that calendar's events to activities that point to the group. All-day
 * events are kept only when they span the whole range, and they then fill it exactly, while timed
 * events are clipped to the range. The result is one flat array across all calendars.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;
        
        public GoogleCalendarImporter(
            GoogleCalendarService googleCalendarService, 
            GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }
    
        public Activity[] GetEvents(
            string timelineKey, 
            Func<Group> createGroup, 
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            // Reading .Result blocks the calling thread until the service call finishes, and a
            // failed task surfaces here as an AggregateException.
            return
                _googleCalendarService.GetCalendarEvents(
                        timelineKey, 
                        from, 
                        to, 
                        calendarIds)
                    .Result
                    .SelectMany(g =>
                    {
                        // The day start shift comes from a fresh settings snapshot for each
                        // calendar. It is used to compare all-day event dates with the range's
                        // start dates.
                        var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

                        var group = createGroup();
                        group.SourceId = g.Id;
                        // DisplayKey takes whatever DisplayName the factory set, before the next
                        // line replaces it with the calendar title.
                        group.DisplayKey = group.DisplayName;
                        group.DisplayName = g.Title;
                        group.Color = g.Color;

                        return g.CalendarEvents
                            .Where(a =>
                            {
                                // An all-day event passes only if it starts no later than the
                                // start date of from and ends no earlier than the start date of
                                // to, both computed with the day start shift. An event covering
                                // only part of the range is dropped.
                                if (a.IsAllDay)
                                {
                                    if (a.StartTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift))
                                    {
                                        return false;
                                    }

                                    return a.EndTime.DateTime.FromUnshiftedDateTime() >= to.AsStartDate(dayStartShift);
                                }

                                // Timed events are not filtered here: every event the service
                                // returns is kept and clipped to the range below.
                                return true;
                            })
                            .Select(a =>
                            {
                                var activity = createActivity();
                                // Prefixing the group id keeps identical event ids from different
                                // calendars distinct.
                                activity.SourceId = $"{group.GroupId}-{a.Id}";
                                // For example, summary "Standup" with location "Room 2" gives
                                // "Standup (Room 2)", while a null or empty location adds nothing.
                                activity.DisplayName =
                                    a.Summary + (string.IsNullOrEmpty(a.Location) ? "" : $" ({a.Location})");
                                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(a.Description);
                                activity.Group = group;
                                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(a.Description);

                                if (a.IsAllDay)
                                {
                                    // A kept all-day event covers exactly the requested range and
                                    // is marked as not active.
                                    activity.StartTime = from;
                                    activity.EndTime = to;
                                    activity.IsActive = false;
                                }
                                else
                                {
                                    // Clips the event to the range: an event from 08:00 to 10:00,
                                    // queried with a range of 09:00 to 17:00, becomes 09:00 to
                                    // 10:00.
                                    activity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
                                    activity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
                                }

                                return activity;
                            });
                    }).ToArray();
        }
    }
}
