/*
 * Loads Google Calendar activities for day view timelines on a background work item and reports
 * them through a callback. BeginLoad passes each timeline's key and calendar selection, together
 * with the requested local time range, to GoogleCalendarImporter, and wraps the returned
 * activities in a DayViewLoadResult. Results are delivered one timeline at a time, so
 * onLoadComplete is normally called once per timeline, each time with a single-entry dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        
        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }
        
        /// <summary>
        /// Returns immediately, because all work runs in the queued work item. As a result,
        /// onLoadComplete is invoked on that worker rather than on the caller's thread. Only the
        /// keys of timelinesWithTimestamps are read here.
        /// </summary>
        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(
                () =>
                {
                    try
                    {
                        // Each timeline is loaded and reported on its own, so a failure in one
                        // calendar does not stop results for the others from being delivered.
                        foreach (var googleCalendarTimeline in timelinesWithTimestamps.Keys)
                        {
                            try
                            {
                                // A successful load reports only this timeline, with null as the
                                // exception. The cast to GoogleCalendarTimeline throws for any
                                // other timeline type, and that exception lands in the catch
                                // below. The folder list is an empty array and the last result
                                // argument is null.
                                onLoadComplete(
                                    new[] { googleCalendarTimeline }
                                        .ToDictionary(
                                            t => t,
                                            t =>
                                            {
                                                return new DayViewLoadResult(
                                                    _googleCalendarImporter.GetEvents(
                                                        ((GoogleCalendarTimeline)t).TimelineKey,
                                                        () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(googleCalendarTimeline),
                                                        () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(googleCalendarTimeline),
                                                        ((GoogleCalendarTimeline)t).CalendarsToShow,
                                                        fromLocalTime,
                                                        toLocalTime), 
                                                    new Finkit.ManicTime.Plugins.Folders.Folder[0], 
                                                    null);
                                            }),
                                    null);
                            }
                            catch (Exception ex)
                            {
                                // A failure is reported as a null result keyed by this timeline,
                                // together with the exception, and then the loop moves on to the
                                // next timeline. The success callback is inside the try, so an
                                // exception thrown by onLoadComplete itself is also reported this
                                // way.
                                onLoadComplete(
                                    new[] { googleCalendarTimeline }
                                        .ToDictionary(
                                            t => t,
                                            t => (DayViewLoadResult)null),
                                    ex);
                            }
                        }
                    }
                    catch (Exception ex) 
                    {
                        // Reached only if something fails outside the per-timeline try. In that
                        // case every requested timeline gets a null result with the same
                        // exception, including timelines already reported.
                        onLoadComplete(
                            timelinesWithTimestamps
                                .Keys
                                .ToDictionary(
                                    t => t,
                                    t => (DayViewLoadResult)null),
                            ex);
                    }
                });
        }
    }
}
