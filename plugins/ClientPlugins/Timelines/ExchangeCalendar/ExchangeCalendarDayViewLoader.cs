/*
 * Loads calendar events for the day view inside a work item queued with ThreadHelper and reports
 * them through a callback, so BeginLoad returns before any loading happens. For each timeline it
 * calls ExchangeCalendarImporter.GetEvents once over the whole local time range, wraps the events
 * in a DayViewLoadResult with no folders, and passes the map to onLoadComplete. Only the keys of
 * timelinesWithTimestamps are used; their timestamp values are ignored. The callback is invoked
 * from inside the work item, not from the code that called BeginLoad.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
   public class ExchangeCalendarDayViewLoader : IDayViewLoader
   {
      private readonly ITimelineEntityFactory _timelineEntityFactory;
      private readonly Office365Credentials _credentials;
      private readonly Office365CalendarService _office365CalendarService;
      private readonly IPE _ipe;
      private readonly GlobalAppSettings _globalAppSettings;

      public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
                                           Office365Credentials credentials,
                                           Office365CalendarService office365CalendarService,
                                           IPE ipe,
                                           GlobalAppSettings globalAppSettings)
      {
         _timelineEntityFactory = timelineEntityFactory;
         _credentials = credentials;
         _office365CalendarService = office365CalendarService;
         _ipe = ipe;
         _globalAppSettings = globalAppSettings;
      }
      public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
                             Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
      {
         ThreadHelper.QueueUserWorkItem(() =>
         {
            // The keys are copied once so the success and failure paths both build dictionaries
            // over the same timelines.
            var timelines = timelinesWithTimestamps.Keys.ToArray();

            // There is one entry per input timeline. An empty input still calls back with an empty
            // dictionary and a null exception. If building the results throws, every timeline gets
            // a null result and the exception is passed to the callback.
            Dictionary<Timeline, DayViewLoadResult> results;
            try
            {
               // ToDictionary loads the timelines one after another, so one failing timeline
               // discards the results already built for the earlier ones.
               results = timelines.ToDictionary(timeline => timeline, 
                timeline =>
                {
                  // Unlike the fetcher, this passes the whole from/to range in a single call, and
                  // the day start shift is read from a fresh settings snapshot for each timeline.
                  var activities = ExchangeCalendarImporter.GetEvents(
                     (ExchangeCalendarTimeline)timeline,
                     () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
                     () => _timelineEntityFactory.Create<Activity>(timeline),
                     fromLocalTime,
                     toLocalTime,
                     _office365CalendarService,
                     _credentials,
                     _ipe.Decrypt,
                     _globalAppSettings.GetSnapshot().GetDayStartShift());
                  // The folder list is always empty and the third argument is always null.
                  return new DayViewLoadResult(activities, new Folder[0], null);
                });
            }
            catch (Exception ex)
            {
               // The cast gives ToDictionary its value type, since a bare null has none.
               onLoadComplete(timelines.ToDictionary(timeline => timeline, _ => (DayViewLoadResult)null), ex);
               // Returning here keeps the success callback below from also running.
               return;
            }
            // Reached only when every timeline loaded without throwing.
            onLoadComplete(results, null);
         });
      }
   }

}
