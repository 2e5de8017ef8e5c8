using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
   /// <summary>
   /// Loads day view results for several timelines at once and reports them through a callback
   /// instead of a return value.
   /// </summary>
   public class ExchangeCalendarDayViewLoader : IDayViewLoader
   {
      private readonly ITimelineEntityFactory _timelineEntityFactory;
      private readonly Office365Credentials _credentials;
      private readonly Office365CalendarService _office365CalendarService;
      private readonly IPE _iIpe;
      private readonly GlobalAppSettings _globalAppSettings;

      public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
                                           Office365Credentials credentials,
                                           Office365CalendarService office365CalenderService,
                                           IPE iIpe,
                                           GlobalAppSettings globalAppSettings)
      {
         _timelineEntityFactory = timelineEntityFactory;
         _credentials = credentials;
         _office365CalendarService = office365CalenderService;
         _iIpe = iIpe;
         _globalAppSettings = globalAppSettings;
      }
      public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
                             Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
      {
         // BeginLoad returns as soon as the work is queued. onLoadComplete runs from the queued
         // work item, so it may not run on the caller's thread.
         ThreadHelper.QueueUserWorkItem(() =>
         {
            // The keys are copied up front, so the result is built from a fixed array rather than
            // the live dictionary.
            var timelines = timelinesWithTimestamps.Keys.ToArray();

            // There is one entry per input timeline. An empty input still calls back with an empty
            // dictionary and a null exception. If building the results throws, the callback is
            // never reached.
            onLoadComplete(timelines.ToDictionary(timeline => timeline, 
                timeline =>
                {
                  var activities = new Activity[0];
                  return new DayViewLoadResult(activities, new Folder[0], null);
                }), null);
         });
      }
   }

}
