/*
 * Lists a timeline's calendar activities newest first by asking the importer for one day at a
 * time, from the last date back to the first. Each day's window comes from the global day-start
 * shift, and the timeline's own factory builds the group and activity objects the importer fills
 * in.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Runs lazily as an iterator: nothing is read or imported until enumeration begins. Dates are
    /// inclusive, so startDate 5 and endDate 7 query days 7, 6, then 5; if startDate exceeds
    /// endDate, nothing is yielded.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        for (int date = endDate; date >= startDate; date--)
        {
            // The timeline must be a GoogleCalendarTimeline, or the cast throws during
            // enumeration.
            var googleActivities = googleCalendarImporter.GetEvents(
                ((GoogleCalendarTimeline)timeline).TimelineKey,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                date.AsStartDateTime(dayStartShift),
                date.AsEndDateTime(dayStartShift));
            // Sorting each day by descending EndTime keeps the whole sequence newest first.
            foreach (var item in googleActivities.OrderByDescending(z => z.EndTime))
                yield return item;
        }

    }
}
