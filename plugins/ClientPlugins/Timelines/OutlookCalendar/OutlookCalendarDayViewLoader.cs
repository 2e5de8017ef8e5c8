/*
 * Loads Outlook calendar events for day view timelines off the calling thread. BeginLoad returns
 * right away and reports through onLoadComplete. The callback is invoked once per timeline, each
 * time with a one-entry dictionary. A timeline that fails is reported with a null result and its
 * exception, and the loop continues with the next timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // All work, including every onLoadComplete call, runs in the queued work item, not on the
        // caller's thread.
        ThreadHelper.QueueUserWorkItem(delegate
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The per-timeline catch keeps one failing calendar from stopping the rest.
                    try
                    {
                        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                        // The day start shift is read fresh for each timeline. The result carries
                        // the events for the fromLocalTime–toLocalTime range, an empty folder
                        // array and null.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                            _ => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                outlookCalendarTimeline.OutlookCalendars,
                                outlookCalendarTimeline.UseCategories,
                                () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                                () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(outlookCalendarTimeline),
                                fromLocalTime, toLocalTime, _globalAppSettings.GetSnapshot().GetDayStartShift()), new Folder[0], null)), null);
                    }
                    catch (Exception exception)
                    {
                        ApplicationLog.WriteError(exception);

                        // The failing timeline is still reported, with a null result, so the
                        // caller is not left waiting for it.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                            _ => (DayViewLoadResult)null), exception);
                    }
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);

                // This catch also covers an exception thrown by onLoadComplete inside the inner
                // catch. Every timeline is then reported as failed, including ones already
                // delivered successfully.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a,
                    _ => (DayViewLoadResult)null), exception);
            }
        });
    }
}
