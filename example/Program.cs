// The host's part, as a command line: load the plug-ins and call what they registered.
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

// A mutable list, because TakeOption removes each option it reads together with its value, leaving
// the command first. For example, --content c plugins becomes plugins.
var arguments = args.ToList();
// Without --content, the folder named content under the working directory, made absolute.
var contentDir = TakeOption(arguments, "--content") ?? Path.GetFullPath("content");
var settings = new GlobalAppSettings(TakeOption(arguments, "--data") ?? Path.Combine(contentDir, "data"));
// Each call removes the pair it found, so the next call finds the next --set. The text splits at
// the first '=', so A=b=c sets A to b=c; text without '=' throws ArgumentOutOfRangeException.
for (string setting; (setting = TakeOption(arguments, "--set")) != null;)
    settings.Set(setting[..setting.IndexOf('=')], setting[(setting.IndexOf('=') + 1)..]);

// Checked after the options are removed, so a line holding only options also prints the usage.
if (arguments.Count == 0)
{
    Console.WriteLine("""
        usage: example [--content DIR] [--data DIR] [--set Name=value]... COMMAND
          plugins
          day <timeline type> <yyyy-MM-dd> [Name=value ...]
          activities <timeline type> <from yyyy-MM-dd> <to yyyy-MM-dd> [Name=value ...]
          document <process name> "<window title>" [product major version] [process id]
          status <process name> <product major version>
        """);
    return 2;
}

// The host gets the assembly holding the Acrobat retriever, the content folder and the settings;
// the using declaration disposes it when the top-level code returns.
using var host = new PluginHost(typeof(Plugins.Acrobat.AcrobatRetreiver).Assembly, contentDir, settings);
switch (arguments[0])
{
    case "plugins":
        // Per source type, the loader and fetcher class names print empty when none is registered,
        // since GetValueOrDefault gives null and ?. keeps it null.
        var registry = host.Registry;
        foreach (var type in registry.TimelineTypes.Keys)
            Console.WriteLine($"timeline type {type}: factory {registry.TimelineFactories.ContainsKey(type)}, entity factory {registry.EntityFactories.ContainsKey(type)}");
        foreach (var (type, source) in registry.SourceTypes)
            Console.WriteLine($"source type {type}: loader {registry.DayViewLoaders.GetValueOrDefault(type)?.GetType().Name}, " +
                $"fetcher {registry.ActivityFetchers.GetValueOrDefault(type)?.GetType().Name}, " +
                $"wizard {registry.AddTimelineViewModelFactories.ContainsKey(type)}, help \"{source.HelpTopic}\", icon \"{source.Icon32Path}\"");
        Console.WriteLine("document retrievers, in call order:");
        foreach (var retriever in host.DocumentRetreivers)
            Console.WriteLine($"  {retriever.GetType().FullName}");
        Console.WriteLine("status providers:");
        foreach (var provider in host.StatusProviders)
            Console.WriteLine($"  {provider.GetType().FullName}");
        break;
    case "document":
        // The product major version is optional, and the process id defaults to this program's
        // own.
        var application = new ApplicationInfo
        {
            ProcessName = arguments[1],
            WindowTitle = arguments[2],
            ProductMajorPart = arguments.Count > 3 ? int.Parse(arguments[3]) : null,
            ProcessId = arguments.Count > 4 ? int.Parse(arguments[4]) : Environment.ProcessId,
        };
        // Each retriever runs through Print, so one that throws prints its exception and the rest
        // still run.
        foreach (var retriever in host.DocumentRetreivers)
            Print(retriever, () =>
            {
                var document = retriever.GetDocument(application);
                return document == null ? "null" : $"group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type \"{document.DocumentType}\"";
            });
        break;
    case "day":
        var dayTimeline = CreateTimeline(host, arguments[1], arguments.Skip(3));
        // The day start shift sets where the day begins and ends when the day number is turned
        // into a time range below.
        var shift = settings.GetSnapshot().GetDayStartShift();
        var day = DateTime.Parse(arguments[2]).AsDayNumber();
        var loaded = new ManualResetEventSlim();
        // The loader is found by timeline type name, so a type with no loader throws
        // KeyNotFoundException; it answers through the callback, which releases the wait below.
        host.Registry.DayViewLoaders[arguments[1]].BeginLoad(new Dictionary<Timeline, object> { [dayTimeline] = null },
            day.AsStartDateTime(shift), day.AsEndDateTime(shift), (results, error) =>
            {
                if (error != null)
                    Console.WriteLine($"error: {error.GetType().Name}: {error.Message}");
                // Null results are skipped, and results are printed even when an error came with
                // them.
                foreach (var activity in results.Values.Where(r => r != null).SelectMany(r => r.Activities))
                    Console.WriteLine(Describe(activity));
                loaded.Set();
            });
        // Waits at most one minute; on timeout the program still returns 0.
        if (!loaded.Wait(TimeSpan.FromMinutes(1)))
            Console.WriteLine("error: the loader did not answer");
        break;
    case "activities":
        var fetchedTimeline = CreateTimeline(host, arguments[1], arguments.Skip(4));
        var fetcher = host.Registry.ActivityFetchers[arguments[1]];
        // Enumerating inside Print means an exception raised while activities are produced is
        // caught too. Each activity is prefixed by a line break, so the list starts below the
        // fetcher's class name.
        Print(fetcher, () => string.Concat(fetcher.Enumerate(fetchedTimeline, DateTime.Parse(arguments[2]).AsDayNumber(),
            DateTime.Parse(arguments[3]).AsDayNumber(), null, DefaultNodeBehavior.Include).Select(a => Environment.NewLine + Describe(a))));
        break;
    case "status":
        var process = new ActiveProcess { ProcessName = arguments[1], ProductMajorPart = int.Parse(arguments[2]) };
        foreach (var provider in host.StatusProviders)
            Print(provider, () => provider.GetApplicationStatus(process, IntPtr.Zero)?.ToString() ?? "null");
        break;
    default:
        Console.Error.WriteLine($"unknown command {arguments[0]}");
        return 2;
}
return 0;

// A missing group leaves its name and colour empty; the colour prints as eight hexadecimal digits.
static string Describe(Activity activity) =>
    $"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} [{activity.Group?.DisplayName} #{activity.Group?.Color:X8}] " +
    $"{activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}";

/// <summary>A timeline from the registered factory; each Name=value sets its property of that name, else its Properties entry.</summary>
static Timeline CreateTimeline(PluginHost host, string type, IEnumerable<string> values)
{
    var timeline = host.Registry.Create(type, null);
    foreach (var value in values)
    {
        // Splits at the first '=', as for --set.
        var name = value[..value.IndexOf('=')];
        var text = value[(value.IndexOf('=') + 1)..];
        // Finds a public property by its exact, case-sensitive name. For a GoogleCalendarTimeline,
        // CalendarsToShow=a,b sets the array {a, b}; other property types go through
        // Convert.ChangeType, so 30 becomes 30 for an int. Unknown names are stored as text in
        // Properties.
        var property = timeline.GetType().GetProperty(name);
        if (property == null)
            timeline.Properties[name] = text;
        else
            property.SetValue(timeline, property.PropertyType == typeof(string[]) ? text.Split(',') : Convert.ChangeType(text, property.PropertyType));
    }
    return timeline;
}

// Any exception from answer is printed as its type name and message in place of the answer; either
// way the line starts with the class name of source.
static void Print(object source, Func<string> answer)
{
    string text;
    try
    {
        text = answer();
    }
    catch (Exception ex)
    {
        text = $"{ex.GetType().Name}: {ex.Message}";
    }
    Console.WriteLine($"{source.GetType().Name}: {text}");
}

// Only the first occurrence is taken. A missing option, or one that is last and so has no value,
// gives null and leaves the list as it was; otherwise both are removed. For example, --data d
// plugins returns d and leaves plugins.
static string TakeOption(List<string> arguments, string name)
{
    var index = arguments.IndexOf(name);
    if (index < 0 || index + 1 >= arguments.Count)
        return null;
    var value = arguments[index + 1];
    arguments.RemoveRange(index, 2);
    return value;
}
