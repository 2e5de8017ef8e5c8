using System.Reflection;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar.Models;
using Xunit;

namespace Plugins.Tests;

/// <summary>A host whose stand-in servers read the JSON files the test writes.</summary>
public sealed class CalendarHost : IDisposable
{
    /// <summary>
    /// 10 December 2026, the day every fixture's events are placed around.
    /// </summary>
    public static readonly DateTime Day = new(2026, 12, 10);

    public CalendarHost(params (string File, string Json)[] data)
    {
        // The token file's name ends in "-k", matching the TimelineKey "k" that the Google tests
        // set. Its access token "tok-k" is the one google.json's account expects. It is stamped
        // with the current time and given 3599 seconds, so it is still within its lifetime when
        // read.
        Test = new TestHost(prepareContent: dir =>
            File.WriteAllText(Path.Combine(dir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-k"),
                $$"""{"access_token":"tok-k","token_type":"Bearer","expires_in":3599,"refresh_token":"r","Issued":"{{DateTime.Now:o}}","IssuedUtc":"{{DateTime.UtcNow:o}}"}"""));
        foreach (var (file, json) in data)
            File.WriteAllText(Path.Combine(Test.Root, file), json);
        Environment.SetEnvironmentVariable("PLUGINS_STANDIN_DATA", Test.Root);
    }

    public TestHost Test { get; }

    /// <summary>
    /// The registry creates the timeline with a null display name. The callback fills in its
    /// properties before any loader or fetcher sees it.
    /// </summary>
    public Timeline Timeline(string type, Action<Timeline> set = null)
    {
        var timeline = Test.Host.Registry.Create(type, null);
        set?.Invoke(timeline);
        return timeline;
    }

    /// <summary>The day through the registered loader: its activities, or the error passed to the callback.</summary>
    public (Activity[] Activities, Exception Error) LoadDay(Timeline timeline, DateTime? day = null)
    {
        var number = (day ?? Day).AsDayNumber();
        // The loader reports through a callback. The completion source turns that into a result
        // the test can wait on. Activities are null when the timeline's entry in the results is
        // null, as in the failure tests.
        var done = new TaskCompletionSource<(Activity[], Exception)>();
        Test.Host.Registry.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            number.AsStartDateTime(TimeSpan.Zero), number.AsEndDateTime(TimeSpan.Zero),
            (results, error) => done.SetResult((results[timeline]?.Activities, error)));
        // The test fails after 30 seconds instead of hanging when the callback never comes.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
        return done.Task.Result;
    }

    public Activity[] Enumerate(Timeline timeline, DateTime from, DateTime to) =>
        Test.Host.Registry.ActivityFetchers[timeline.TypeName].Enumerate(timeline, from.AsDayNumber(), to.AsDayNumber(), null, DefaultNodeBehavior.Include).ToArray();

    /// <summary>
    /// Each activity becomes "start-end group name", with times as day and hour, for example "10
    /// 00:00-11 00:00 ExchangeCalendar Holiday all-day". The " all-day" suffix marks an inactive
    /// activity.
    /// </summary>
    public static string[] Lines(Activity[] activities) =>
        activities.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} {a.DisplayName}{(a.IsActive ? "" : " all-day")}").ToArray();

    public void Dispose()
    {
        // The variable is cleared before the host is disposed, so nothing later reads a folder
        // that is gone.
        Environment.SetEnvironmentVariable("PLUGINS_STANDIN_DATA", null);
        Test.Dispose();
    }
}

public class ExchangeCalendarTests
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    /// <summary>
    /// e1 crosses midnight into the 10th, and e2 and e3 fall on the 10th. e4 and e5 fall on the
    /// 11th, outside the loaded day.
    /// </summary>
    private const string Exchange = """
        {"accounts":[{"user":"ann@example.com","password":"secret","items":[
         {"id":"e1","subject":"Night shift","start":"2026-12-09T22:00:00","end":"2026-12-10T01:00:00"},
         {"id":"e2","subject":"Review","location":"Room 4","categories":["Work","Team"],"start":"2026-12-10T09:00:00","end":"2026-12-10T10:30:00"},
         {"id":"e3","subject":"Holiday","start":"2026-12-10T00:00:00","end":"2026-12-11T00:00:00","allDay":true},
         {"id":"e4","subject":"Trip","start":"2026-12-11T00:00:00","end":"2026-12-12T00:00:00","allDay":true},
         {"id":"e5","subject":"Lunch","start":"2026-12-11T12:00:00","end":"2026-12-11T13:00:00"}]}]}
        """;

    private static Timeline Account(CalendarHost calendar, string password = "c2VjcmV0") => calendar.Timeline(Type, t =>
    {
        t.Properties["ExchangeUsername"] = "ann@example.com";
        t.Properties["ExchangeEncryptedPassword"] = password;
    });

    [Fact]
    public void DayView_ClipsTimedEventsAndKeepsOnlyTheDaysAllDayEvent()
    {
        using var calendar = new CalendarHost(("exchange.json", Exchange));

        var (activities, error) = calendar.LoadDay(Account(calendar));

        Assert.Null(error);
        // e1 (22:00 to 01:00) is clipped to 00:00-01:00 on the 10th. e2 keeps its location after
        // "⌖" and its categories in brackets. e3 stays all-day, and e4 and e5 on the 11th are
        // dropped. Sorting by SourceId makes the check independent of the loader's order.
        Assert.Equal(
            ["10 00:00-10 01:00 ExchangeCalendar Night shift", "10 09:00-10 10:30 ExchangeCalendar Review⌖Room 4 [Work, Team]", "10 00:00-11 00:00 ExchangeCalendar Holiday all-day"],
            CalendarHost.Lines(activities.OrderBy(a => a.SourceId).ToArray()));
        Assert.Single(activities.Select(a => a.Group).Distinct());
        Assert.All(activities, a => Assert.IsType<SingleGroupActivity>(a));
    }

    [Fact]
    public void DayView_PassesTheServersRefusalAndTheHiddenLookupToTheCallback()
    {
        using var calendar = new CalendarHost(("exchange.json", Exchange));

        // A refused login gives no activities, and the server's error reaches the callback.
        var (activities, error) = calendar.LoadDay(Account(calendar, "d3Jvbmc="));
        Assert.Null(activities);
        Assert.Contains("ErrorAccessDenied", error.Message);

        // Without a stored login the cloud path reads the timeline's token, a hidden key.
        Assert.IsType<TypeInitializationException>(calendar.LoadDay(calendar.Timeline(Type)).Error);
    }

    [Fact]
    public void Activities_EachDayByEndTime()
    {
        using var calendar = new CalendarHost(("exchange.json", Exchange));

        // Over the 10th and 11th, activities come day by day, each day ordered by end time. e1
        // ends at 01:00, e2 at 10:30 and e3 at midnight, then e5 at 13:00 on the 11th and e4 at
        // midnight after it.
        var activities = calendar.Enumerate(Account(calendar), CalendarHost.Day, CalendarHost.Day.AddDays(1));

        Assert.Equal(["e1", "e2", "e3", "e5", "e4"], activities.Select(a => a.SourceId));
    }

    [Fact]
    public void CloudItems_AreReadInTheMailboxTimeZoneAndFilteredByDay()
    {
        // The importer's private static GetEvents has more than one overload. This picks the one
        // whose third parameter is an array of Office 365 calendar items.
        var getEvents = typeof(ExchangeCalendarImporter).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == "GetEvents" && m.GetParameters()[2].ParameterType == typeof(CalendarItem[]));
        CalendarItem Item(string id, DateTime start, DateTime end, bool allDay = false) => new()
        {
            Id = id, Subject = id, IsAllDay = allDay, Categories = [],
            Start = new Office365DateTime { DateTime = start }, End = new Office365DateTime { DateTime = end }
        };
        var day = CalendarHost.Day;
        // The mailbox's zone is not the machine's: its items' times are given in that zone.
        var mailbox = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id == "Asia/Tokyo" ? "America/New_York" : "Asia/Tokyo");
        DateTime InMailbox(DateTime local) => TimeZoneInfo.ConvertTime(local, TimeZoneInfo.Local, mailbox);
        // Timed items are written in the mailbox zone from local times. "crossing" runs 23:00 to
        // 01:00 local, and "outside" runs 08:00 to 09:00 local on the 11th. The all-day items are
        // given as plain dates without conversion.
        CalendarItem[] items =
        [
            Item("crossing", InMailbox(day.AddHours(-1)), InMailbox(day.AddHours(1))),
            Item("outside", InMailbox(day.AddDays(1).AddHours(8)), InMailbox(day.AddDays(1).AddHours(9))),
            Item("today", day, day.AddDays(1), true),
            Item("tomorrow", day.AddDays(1), day.AddDays(2), true),
        ];

        // The arguments are the activity and group factories, the items, the range from the day to
        // the next day, a zero offset and the mailbox's time zone.
        var activities = (Activity[])getEvents.Invoke(null, [(Func<Activity>)(() => new Activity()), (Func<Group>)(() => new Group()), items,
            day, day.AddDays(1), TimeSpan.Zero, new Office365TimeZone { TimeZone = mailbox.Id }]);

        // "crossing" is clipped to 00:00-01:00 local. "today" stays a whole-day activity, while
        // "outside" and "tomorrow" are dropped.
        Assert.Equal(["10 00:00-10 01:00 ExchangeCalendar crossing", "10 00:00-11 00:00 ExchangeCalendar today all-day"], CalendarHost.Lines(activities));
    }

    [Fact]
    public void Wizard_FailedConnectionTestShowsTheError()
    {
        // No exchange.json is written, so the connection test cannot succeed.
        using var calendar = new CalendarHost();
        var wizard = (AddExchangeCalendarSourceTimelineViewModel)calendar.Test.Host.Registry.AddTimelineViewModelFactories[Type]();
        wizard.State = new TimelineEditorWizardState();

        wizard.TestConnectionCommand.Execute();

        TestHost.WaitFor(() => wizard.ConnectionStatusVisible);
        // The assertion repeats the waited-for condition, so the test also fails if it never
        // became true.
        Assert.True(wizard.ConnectionStatusVisible);
        Assert.NotNull(wizard.Error);
        Assert.False(wizard.IsAuthSuccess);
    }
}

public class GoogleCalendarTests
{
    /// <summary>
    /// Calendar b has both a backgroundColor and a colorId. The test below expects the colorId's
    /// entry in "colors" (#00aa00) to decide its group colour. g5 has zero length, and g6 lies on
    /// the 11th.
    /// </summary>
    private const string Google = """
        {"accounts":[{"accessToken":"tok-k","calendars":[
         {"id":"a","summary":"Work","backgroundColor":"#336699","events":[
           {"id":"g1","summary":"Late call","start":"2026-12-09T23:00:00","end":"2026-12-10T00:30:00"},
           {"id":"g2","summary":"Standup","location":"Room 4","start":"2026-12-10T09:00:00","end":"2026-12-10T09:15:00"},
           {"id":"g3","summary":"Conference","start":"2026-12-09T00:00:00","end":"2026-12-12T00:00:00","allDay":true}]},
         {"id":"b","summary":"Home","backgroundColor":"#ff0000","colorId":"2","events":[
           {"id":"g4","summary":"Birthday","start":"2026-12-10T00:00:00","end":"2026-12-11T00:00:00","allDay":true},
           {"id":"g5","summary":"Trip","start":"2026-12-10T00:00:00","end":"2026-12-10T00:00:00","allDay":true},
           {"id":"g6","summary":"Dinner","start":"2026-12-11T19:00:00","end":"2026-12-11T21:00:00"}]}]}],
         "colors":{"2":{"background":"#00aa00"}}}
        """;

    /// <summary>
    /// TimelineKey "k" selects the stored token file. CalendarsToShow lists the calendar ids to
    /// load.
    /// </summary>
    private static Timeline Calendars(CalendarHost calendar, params string[] ids) => calendar.Timeline(GoogleCalendarPlugin.TimelineTypeName, t =>
    {
        t.TimelineKey = "k";
        ((GoogleCalendarTimeline)t).CalendarsToShow = ids;
    });

    [Fact]
    public void DayView_OneGroupPerCalendarWithClippedAndCoveringEvents()
    {
        using var calendar = new CalendarHost(("google.json", Google));

        var (activities, error) = calendar.LoadDay(Calendars(calendar, "a", "b"));

        Assert.Null(error);
        // g1 is clipped to 00:00-00:30, and Standup shows its location in parentheses. g3,
        // spanning the 9th to the 12th, is cut to the 10th. g4 is kept, while g5 (start equal to
        // end) and g6 are not.
        Assert.Equal(
            ["10 00:00-10 00:30 Work Late call", "10 09:00-10 09:15 Work Standup (Room 4)", "10 00:00-11 00:00 Work Conference all-day", "10 00:00-11 00:00 Home Birthday all-day"],
            CalendarHost.Lines(activities));
        // Group colours are ARGB with full alpha: #336699 becomes 0xFF336699, and b takes
        // 0xFF00AA00 from its colorId rather than #ff0000.
        Assert.Equal([unchecked((int)0xFF336699), unchecked((int)0xFF00AA00)], activities.Select(a => a.Group).Distinct().Select(g => g.Color));
        // Each SourceId is the group's id, a dash, and a second part taken from the event.
        Assert.All(activities, a => Assert.Equal($"{a.Group.GroupId}-{a.SourceId.Split('-')[1]}", a.SourceId));
    }

    [Fact]
    public void DayView_UnknownCalendarIsThatTimelinesError()
    {
        using var calendar = new CalendarHost(("google.json", Google));

        // An unknown calendar id fails the whole load, even though calendar "a" exists. The
        // server's "Not Found" comes as the inner exception.
        var (activities, error) = calendar.LoadDay(Calendars(calendar, "a", "zz"));

        Assert.Null(activities);
        Assert.Contains("Not Found", error.InnerException.Message);
    }

    [Fact]
    public void Activities_LaterDayFirst()
    {
        using var calendar = new CalendarHost(("google.json", Google));

        // Over the 10th and 11th, calendar b yields Dinner on the 11th before Birthday on the
        // 10th. The zero-length Trip does not appear.
        var activities = calendar.Enumerate(Calendars(calendar, "b"), CalendarHost.Day, CalendarHost.Day.AddDays(1));

        Assert.Equal(["Dinner", "Birthday"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void Wizard_ShowsTheListingsErrorWhenEditingAndInTheStatusPanel()
    {
        // No google.json: the server cannot be reached.
        using var calendar = new CalendarHost();
        AddGoogleCalendarTimelineViewModel Wizard(Timeline edited)
        {
            var wizard = (AddGoogleCalendarTimelineViewModel)calendar.Test.Host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.TimelineTypeName]();
            wizard.State = new TimelineEditorWizardState { EditedTimeline = edited };
            return wizard;
        }

        // Editing an existing timeline lists its calendars when the view loads. Without
        // google.json that listing fails, and the error is set.
        var edited = Wizard(Calendars(calendar, "a"));
        edited.OnViewLoaded(false);
        TestHost.WaitFor(() => edited.Error != null);
        Assert.NotNull(edited.Error);
        Assert.False(edited.ConnectionSuccessful);

        // A new timeline whose sign-in finds a stored token: listing fails and the status panel shows.
        var wizard = Wizard(null);
        // The sign-in of a new timeline stores its token under the wizard's private session name.
        // Copying the "-k" file to that name makes the sign-in find a stored token.
        var session = typeof(AddGoogleCalendarTimelineViewModel).GetField("sessionName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
        var token = Path.Combine(calendar.Test.ContentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-");
        File.Copy(token + "k", token + session);
        var shown = false;
        // The handler records whether ConnectionStatusVisible was ever raised, not only its final
        // value.
        wizard.PropertyChanged += (_, e) => shown |= e.PropertyName == nameof(wizard.ConnectionStatusVisible);
        wizard.AuthorizeCommand.Execute();
        TestHost.WaitFor(() => shown);
        Assert.True(shown);
        Assert.True(wizard.ConnectionStatusVisible);
        Assert.NotNull(wizard.Error);
    }
}

public class OutlookCalendarTests
{
    [Fact]
    public void DayView_ComFailureIsThatTimelinesError()
    {
        using var calendar = new CalendarHost();

        // Reading Outlook's calendar needs a native library that is absent here. The resulting
        // DllNotFoundException becomes the timeline's error, and no activities come back.
        var (activities, error) = calendar.LoadDay(calendar.Timeline(OutlookCalendarPlugin.TimelineTypeName));

        Assert.Null(activities);
        Assert.IsType<DllNotFoundException>(error);
    }

    [Fact]
    public void Groups_FirstCategoryElseTheLatestDefault()
    {
        var groups = new OutlookGroups();
        // Before any group or default exists, asking for a group throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));
        var work = new Group { DisplayName = "Work" };
        groups.Add(work);
        var first = new Group { DisplayName = "Calendar 1" };
        var second = new Group { DisplayName = "Calendar 2" };
        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        // From "Work, Travel" the first category, Work, is taken. "Travel" has no group and "" has
        // no category, so both fall back to the latest default.
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        Assert.Same(second, groups.GetGroup("Travel"));
        Assert.Same(second, groups.GetGroup(""));
        // Setting a second default removes the first from the collection.
        Assert.DoesNotContain(first, groups);
        // Outlook colour index 0 maps to 0xFFFF5B6A, and a negative index is out of range.
        Assert.Equal(unchecked((int)0xFFFF5B6A), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void Wizard_SavesTheTickedFoldersOrShowsWhyNot()
    {
        using var calendar = new CalendarHost();
        var wizard = (AddOutlookCalendarSourceTimelineViewModel)calendar.Test.Host.Registry.AddTimelineViewModelFactories[OutlookCalendarPlugin.TimelineTypeName]();
        wizard.State = new TimelineEditorWizardState();

        // No Outlook here: reading the folders fails and the error is shown.
        wizard.OnViewLoaded(false);
        Assert.NotNull(wizard.Error);
        // After the failed load the wizard refuses to move on.
        Assert.False(wizard.CanMoveToNextPage().Result);

        wizard.CalendarList =
        [
            new OutlookCalendarModelItem { OutlookCalendarFolder = new OutlookCalendarFolder { Name = "Mail/Calendar", Id = "1" }, IsChecked = true },
            new OutlookCalendarModelItem { OutlookCalendarFolder = new OutlookCalendarFolder { Name = "Mail/Other", Id = "2" } },
        ];
        wizard.Title = "Work";
        wizard.UseCategories = true;

        // Moving on saves one Outlook timeline. It carries the title, the categories setting and
        // only the ticked folder's name and id, while the unticked "Mail/Other" is left out.
        Assert.True(wizard.CanMoveToNextPage().Result);
        var timeline = Assert.IsType<OutlookCalendarTimeline>(Assert.Single(wizard.State.AddedTimelines));
        Assert.Equal(("Work", true, "Mail/Calendar", "1"), (timeline.DisplayName, timeline.UseCategories, timeline.OutlookCalendars.Single().Name, timeline.OutlookCalendars.Single().OutlookCalendarId));
    }
}
