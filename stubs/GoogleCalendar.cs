// Stand-in for the Google Calendar v3 client (Google.Apis.Calendar.v3, not served) and its server,
// and for the maker's Google calendar library over it. The server's
// accounts come from google.json in the stand-in data folder: {"accounts":[{"accessToken",
// "calendars":[{"id","summary","description","backgroundColor","colorId","events":[{"id","summary",
// "location","description","start","end","allDay"}]}]}],"colors":{"1":{"background"}}}.
// All-day events end on the day after their last day, as the server gives them.
using System.Net;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Finkit.ManicTime.Shared.Helpers;
using StandIn;

namespace Google.Apis.Calendar.v3.Data
{
    public class ColorDefinition
    {
        /// <summary>
        /// Only Background is kept in this stub; the Calendar API's colour definition also has a
        /// Foreground.
        /// </summary>
        public string Background { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string BackgroundColor { get; set; }
        public string ColorId { get; set; }
    }

    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This stub uses plain DateTime values with an AllDay flag, whereas in the Calendar API an
        /// event's start and end are EventDateTime objects, holding a date for all-day events and a
        /// date-time otherwise.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDay { get; set; }
    }
}

namespace Google.Apis.Calendar.v3
{
    /// <summary>The calendar service of the signed-in account: the account is the one whose access token the credential holds.</summary>
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Credential = initializer.HttpClientInitializer as UserCredential;
        }

        public UserCredential Credential { get; }

        public override string Name => "calendar";
        public override string BaseUri => "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        internal GoogleData Data => StandInData.Read<GoogleData>("google.json");

        internal GoogleAccount Account(GoogleData data) =>
            data.Accounts.FirstOrDefault(a => Credential?.Token?.AccessToken != null && a.AccessToken == Credential.Token.AccessToken)
            ?? throw new GoogleApiException(Name, "Invalid Credentials") { HttpStatusCode = HttpStatusCode.Unauthorized };

        internal class GoogleData
        {
            public List<GoogleAccount> Accounts { get; set; } = new();
            public Dictionary<string, ColorDefinition> Colors { get; set; } = new();
        }

        internal class GoogleAccount
        {
            public string AccessToken { get; set; }
            public List<GoogleCalendar> Calendars { get; set; } = new();
        }

        internal class GoogleCalendar : CalendarListEntry
        {
            public List<Event> Events { get; set; } = new();
        }
    }
}

namespace ManicTime.GoogleCalendar
{
    using Google.Apis.Calendar.v3;

    public static class GoogleApiKeyWin
    {
        /// <summary>Placeholder values; sign-in cannot succeed until a registered client's are put here.</summary>
        public const string Id = "YOUR_GOOGLE_CLIENT_ID";
        public const string Key = "YOUR_GOOGLE_CLIENT_SECRET";
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    /// <summary>The events of one calendar, with its title and colour.</summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public static class GoogleApiService
    {
        /// <summary>Per calendar, its events that overlap the range; an unknown calendar id is not found.</summary>
        public static Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
            string[] calendarIds, IDictionary<string, ColorDefinition> colors) =>
            Task.Run(() =>
            {
                var account = service.Account(service.Data);
                return (calendarIds ?? []).Select(id =>
                {
                    var calendar = account.Calendars.FirstOrDefault(c => c.Id == id)
                        ?? throw new GoogleApiException(service.Name, $"Not Found: calendar {id}") { HttpStatusCode = HttpStatusCode.NotFound };
                    var color = calendar.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var definition)
                        ? definition.Background
                        : calendar.BackgroundColor;
                    return new CalendarEventGroup
                    {
                        Id = calendar.Id,
                        Title = calendar.Summary,
                        Color = color == null ? unchecked((int)0xFF000000) : ColorHelper.ToArgb(color),
                        CalendarEvents = calendar.Events
                            .Where(e => StandInData.Overlaps(e.Start, e.End, from, to))
                            .Select(e => new CalendarEvent
                            {
                                Id = e.Id,
                                Summary = e.Summary,
                                Location = e.Location,
                                Description = e.Description,
                                IsAllDay = e.AllDay,
                                StartTime = new DateTimeOffset(DateTime.SpecifyKind(e.Start, DateTimeKind.Local)),
                                EndTime = new DateTimeOffset(DateTime.SpecifyKind(e.End, DateTimeKind.Local))
                            })
                            .ToArray()
                    };
                }).ToArray();
            });

        public static Task<CalendarList> GetCalendarListAsync(CalendarService service) =>
            Task.Run(() => new CalendarList { Items = service.Account(service.Data).Calendars.ToList<CalendarListEntry>() });

        public static Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
            Task.Run(() =>
            {
                var data = service.Data;
                service.Account(data);
                return (IDictionary<string, ColorDefinition>)data.Colors;
            });
    }
}
