/*
 * Collects Office 365 calendar events for a timeline over a range of day numbers by calling
 * ExchangeCalendarImporter.GetEvents once per day. Each call gets factories for timeline-bound
 * groups and activities, the credentials, the decrypt function of _ipe and the day start shift.
 * The shift is read once from a settings snapshot, so every day uses the same value. Because
 * Enumerate is an iterator, nothing is fetched until enumeration starts, and then all days are
 * fetched before the first event is yielded.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
   public class ExchangeCalendarActivityFetcher : IActivityFetcher
   {
      private readonly ITimelineEntityFactory _timelineEntityFactory;
      private readonly Office365Credentials _credentials;
      private readonly Office365CalendarService _office365CalendarService;
      private readonly IPE _ipe;
      private readonly GlobalAppSettings _globalAppSettings;
      public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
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
      public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
      {
         var activities = new List<Activity>();
         // Local factories are passed as delegates so the importer can create new entities tied to
         // this timeline whenever it needs them.
         Group MakeGroup() => _timelineEntityFactory.Create<Group>(timeline);
         Activity MakeActivity() => _timelineEntityFactory.Create<Activity>(timeline);

         // Days are read from endDate down to startDate, each from its shifted start to its end.
         var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
         // The range is inclusive at both ends: startDate 5 and endDate 7 gives days 7, 6 and 5,
         // so three calls. If endDate is below startDate, nothing is yielded.
         for (var date = endDate; date >= startDate; date--)
         {
            // The cast throws if the timeline is not an ExchangeCalendarTimeline, and it surfaces
            // when enumeration starts, not when Enumerate is called.
            activities.AddRange(ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, MakeGroup, MakeActivity,
               date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift), _office365CalendarService, _credentials, _ipe.Decrypt, dayStartShift));
         }
         
         //return calendar events ordered by end time
         foreach (var activity in activities.OrderBy(a => a.EndTime))
         {
            // OrderBy is stable, so events with equal end times keep their fetch order, with later
            // days first.
            yield return activity;
         }
      }
   }
}
