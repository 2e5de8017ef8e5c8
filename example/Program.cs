// The host's part, as a command line: load the plug-ins and call what they registered.
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var arguments = args.ToList();
var contentDir = TakeOption(arguments, "--content") ?? Path.GetFullPath("content");
var settings = new GlobalAppSettings(TakeOption(arguments, "--data") ?? Path.Combine(contentDir, "data"));
for (string setting; (setting = TakeOption(arguments, "--set")) != null;)
    settings.Set(setting[..setting.IndexOf('=')], setting[(setting.IndexOf('=') + 1)..]);

if (arguments.Count == 0)
{
    Console.WriteLine("""
        usage: example [--content DIR] [--data DIR] [--set Name=value]... COMMAND
          plugins
          document <process name> "<window title>" [product major version] [process id]
          status <process name> <product major version>
        """);
    return 2;
}

using var host = new PluginHost(typeof(Plugins.Acrobat.AcrobatRetreiver).Assembly, contentDir, settings);
switch (arguments[0])
{
    case "plugins":
        Console.WriteLine("document retrievers, in call order:");
        foreach (var retriever in host.DocumentRetreivers)
            Console.WriteLine($"  {retriever.GetType().FullName}");
        Console.WriteLine("status providers:");
        foreach (var provider in host.StatusProviders)
            Console.WriteLine($"  {provider.GetType().FullName}");
        break;
    case "document":
        var application = new ApplicationInfo
        {
            ProcessName = arguments[1],
            WindowTitle = arguments[2],
            ProductMajorPart = arguments.Count > 3 ? int.Parse(arguments[3]) : null,
            ProcessId = arguments.Count > 4 ? int.Parse(arguments[4]) : Environment.ProcessId,
        };
        foreach (var retriever in host.DocumentRetreivers)
            Print(retriever, () =>
            {
                var document = retriever.GetDocument(application);
                return document == null ? "null" : $"group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type \"{document.DocumentType}\"";
            });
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

static string TakeOption(List<string> arguments, string name)
{
    var index = arguments.IndexOf(name);
    if (index < 0 || index + 1 >= arguments.Count)
        return null;
    var value = arguments[index + 1];
    arguments.RemoveRange(index, 2);
    return value;
}
