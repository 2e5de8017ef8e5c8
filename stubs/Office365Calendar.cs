// Stand-in for the maker's Office 365 calendar library and its server:
// the mailbox whose access token is given, from office365.json in the stand-in data folder:
// {"mailboxes":[{"accessToken","timeZone","items":[{"id","subject","location","categories":[..],
// "start","end","allDay"}]}]}, times in the mailbox's time zone.
using ManicTime.Office365Calendar.Models;
using StandIn;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365Location
    {
        public string DisplayName { get; set; }
    }

    public class Office365DateTime
    {
        public DateTime DateTime { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public Office365Location Location { get; set; }
        public List<string> Categories { get; set; }
        public bool IsAllDay { get; set; }
        public Office365DateTime Start { get; set; }
        public Office365DateTime End { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public class CalendarItemStartEnd
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        public Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to) =>
            Task.Run(() => FindMailbox(accessToken).Items
                .Where(i => StandInData.Overlaps(i.Start, i.End, from, to))
                .Select(i => new CalendarItem
                {
                    Id = i.Id,
                    Subject = i.Subject,
                    Location = i.Location == null ? null : new Office365Location { DisplayName = i.Location },
                    Categories = i.Categories?.ToList() ?? new List<string>(),
                    IsAllDay = i.AllDay,
                    Start = new Office365DateTime { DateTime = i.Start },
                    End = new Office365DateTime { DateTime = i.End }
                })
                .ToArray());

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Task.Run(() => new Office365TimeZone { TimeZone = FindMailbox(accessToken).TimeZone });

        private static Mailbox FindMailbox(string accessToken) =>
            StandInData.Read<Office365Data>("office365.json").Mailboxes.FirstOrDefault(m => accessToken != null && m.AccessToken == accessToken)
            ?? throw new UnauthorizedAccessException("The access token is not accepted.");

        private class Office365Data
        {
            public List<Mailbox> Mailboxes { get; set; } = new();
        }

        private class Mailbox
        {
            public string AccessToken { get; set; }
            public string TimeZone { get; set; }
            public List<StandInEvent> Items { get; set; } = new();
        }
    }

    public static class CalendarItemService
    {
        /// <summary>The item's times, read in the mailbox's time zone, as local times clipped to the range; null outside it.</summary>
        public static CalendarItemStartEnd GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
            if (!StandInData.Overlaps(start, end, from, to))
                return null;
            return new CalendarItemStartEnd { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
        }
    }
}
