/*
 * Turns calendar entries for a date range into timeline activities. The entries come either from
 * the Exchange web service, using a stored username and encrypted password, or from the Office 365
 * service, using the timeline's access token. The public GetEvents picks the path, asks for one
 * extra day on each side of the range, and passes the items to the matching private overload. Both
 * overloads put every activity into one new group. An all-day item is kept only when its start
 * equals the shifted start of the range, and it is then stretched over the whole range.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Activity = Finkit.ManicTime.Plugins.Activities.Activity;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
	public static Activity[] GetEvents
	(
		ExchangeCalendarTimeline timeline,
		Func<Group> getNewGroup,
		Func<Activity> getNewActivity,
		DateTime from,
		DateTime to,
		Office365CalendarService office365CalendarService,
		Office365Credentials credentials,
		Func<string, string> decryptPassword,
		TimeSpan dayStartShift
	)
	{
		// Both properties must be present to use the Exchange path; if only one is set, the code
		// falls through to the Office 365 path.
		if (timeline.Properties.TryGetValue("ExchangeUsername", out var username) && timeline.Properties.TryGetValue("ExchangeEncryptedPassword", out var encryptedPassword))
		{
			// The query is widened by a day on each side, and the overload drops or clips items
			// against the unwidened from and to.
			var source = ExchangeCalendarService.GetCalendarItems(
				(string)username,
				decryptPassword((string)encryptedPassword),
				from.AddDays(-1.0),
				to.AddDays(1.0)
			);
			return GetEvents(
				getNewActivity,
				getNewGroup,
				source.ToArray(),
				from,
				to,
				dayStartShift
			);
		}
		// With neither stored credentials nor a token there is no source to ask, so nothing is
		// returned and the call fails.
		if(timeline.AccessToken is null)
		{
			throw new Exception("Acess Token for Exchange Calendar plugin not found");
		}
		// The service renews from the timeline's stored sign-in rather than signing in anew.
		credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

		// Result blocks until the asynchronous call finishes, and a failure surfaces as an
		// AggregateException.
		var calendarItems = office365CalendarService.GetCalendarItems(
			from.AddDays(-1.0),
			to.AddDays(1.0),
			timeline
		).Result;

		// The mailbox's time zone setting is passed on so that item times can be read in that zone
		// rather than the machine's.
		var office365TimeZone = office365CalendarService.GetTimezoneSetting(
			timeline
		).Result;

		return GetEvents(
			getNewActivity,
			getNewGroup,
			calendarItems,
			from,
			to,
			dayStartShift,
			office365TimeZone
		);

	}

	private static Activity[] GetEvents(
		Func<Activity> getNewActivity,
		Func<Group> getNewGroup,
		CalendarItem[] calendarItems,
		DateTime from,
		DateTime to,
		TimeSpan dayStartShift,
		Office365TimeZone office365TimeZone
	)
	{
		List<Activity> list = [];
		// FindSystemTimeZoneById throws if the mailbox's zone id is not known on this machine,
		// which stops the whole import.
		TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);

		var group = getNewGroup();
		group.DisplayName = "ExchangeCalendar";
		group.DisplayKey = group.DisplayName;
		group.SourceId = "ExchangeCalendar";
		group.Color = ColorHelper.RgbValuesToColor(78, 151, 180);

		foreach (CalendarItem calendarItem in calendarItems)
		{
			// An all-day item is kept only on the day it starts, so a multi-day event shows only
			// on its first day.
			if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
			{
				continue;
			}

			var office365CalendarItemStartEnd = CalendarItemService.GetTimes(
				calendarItem,
				timeZoneInfo,
				from.GetShiftedTime(dayStartShift),
				to.GetShiftedTime(dayStartShift)
				);

			// A null from GetTimes means the timed item has no part inside the range. All-day
			// items never use this value.
			if (!calendarItem.IsAllDay && office365CalendarItemStartEnd == null)
				continue;

			Activity activity = getNewActivity();
			activity.SourceId = calendarItem.Id;
			// The name is the subject, then ⌖ and the location if one is set, then the categories
			// in brackets; for example "Standup⌖Room 1 [Work, Daily]".
			activity.DisplayName = calendarItem.Subject +
				((calendarItem.Location is null || string.IsNullOrEmpty(calendarItem.Location.DisplayName))
				? ""
				: $"⌖{calendarItem.Location.DisplayName}") +
				((calendarItem.Categories != null && calendarItem.Categories.Count > 0)
				? $" [{string.Join(", ", calendarItem.Categories)}]"
				: "");
			activity.Group = group;
			var subject = calendarItem.Subject;
			activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
			activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
			if (calendarItem.IsAllDay)
			{
				// An all-day item covers the whole requested range and is marked inactive.
				activity.StartTime = from;
				activity.IsActive = false;
				activity.EndTime = to;
			}
			else
			{
				activity.StartTime = office365CalendarItemStartEnd.StartTime;
				activity.EndTime = office365CalendarItemStartEnd.EndTime;
			}

			list.Add(activity);
		}

		return [.. list];
	}

	private static Activity[] GetEvents(
		Func<Activity> getNewActivity,
		Func<Group> getNewGroup,
		CalendarItemType[] calendarItems,
		DateTime from,
		DateTime to,
		TimeSpan dayStartShift
	)
	{
		List<Activity> list = [];

		var group = getNewGroup();
		group.DisplayName = "ExchangeCalendar";
		group.DisplayKey = group.DisplayName;
		group.SourceId = "ExchangeCalendar";
		group.Color = ColorHelper.RgbValuesToColor(78, 151, 180);

		foreach (CalendarItemType calendarItem in calendarItems)
		{
			// Times are converted with ToLocalTime, so the machine's own time zone is used here,
			// not a mailbox setting.
			if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
			{
				continue;
			}

			// The query is widened by a day on each side, so timed events outside the shown range
			// are dropped here, as the cloud path drops them.
			if (!calendarItem.IsAllDayEvent && (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to))
			{
				continue;
			}

			Activity activity = getNewActivity();
			activity.SourceId = calendarItem.ItemId.Id;
			activity.DisplayName = calendarItem.Subject +
				(string.IsNullOrEmpty(calendarItem.Location)
				? ""
				: $"⌖{calendarItem.Location}") +
				((calendarItem.Categories != null && (calendarItem.Categories.Length != 0))
				? $" [{string.Join(", ", calendarItem.Categories)}]"
				: "");
			activity.Group = group;
			var subject = calendarItem.Subject;
			activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
			activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
			if (calendarItem.IsAllDayEvent)
			{
				activity.StartTime = from;
				activity.IsActive = false;
				activity.EndTime = to;
			}
			else
			{
				// Clipping keeps the activity inside the range; with from 09:00 and an item from
				// 08:30 to 09:30, the activity runs from 09:00 to 09:30.
				activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
				activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
			}

			list.Add(activity);
		}

		return [.. list];
	}
}
