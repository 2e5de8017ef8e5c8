/*
 * Enumerates Outlook calendar activities one day at a time, from endDate back to startDate. For
 * each day it asks OutlookCalendarImporter for the events inside that day's bounds, which are
 * adjusted by the day start shift, and yields them newest-end-first. Because Enumerate is an
 * iterator, nothing runs until enumeration starts. Each day's import happens only when the caller
 * pulls past the previous day's events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // Read once, when enumeration begins, so every day in one pass uses the same shift even if
        // the setting changes midway.
        var savedDayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Walks backwards one day at a time, so startDate 5 and endDate 7 visit days 7, 6 and 5.
        // If startDate > endDate, nothing is yielded.
        for (var endResultDate = endDate;
             endResultDate >= startDate;
             endResultDate -= 1)
        {
            // An explicit cast throws InvalidCastException for any other timeline type. That
            // happens only when the first day is reached.
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

            var calendarEvents = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                outlookCalendarTimeline.UseCategories,
                () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                Finkit.ManicTime.Common.WindowsDayStartShiftHelper.AsStartDateTime(endResultDate,
                    savedDayStartShift),
                Finkit.ManicTime.Common.WindowsDayStartShiftHelper.AsEndDateTime(endResultDate, savedDayStartShift),
                savedDayStartShift);

            // Sorting within each day, combined with the backwards day loop, gives descending end
            // times across the whole range.
            foreach (var calendarEvent in calendarEvents.OrderByDescending(a => a.EndTime))
            {
                yield return calendarEvent;
            }
        }
    }
}
