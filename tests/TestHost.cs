/*
 * Runs the plug-ins from a fresh temp folder per test, with content and data subfolders, optional
 * setup callbacks and a private log. Test parallelization is off because ApplicationLog.Writer and
 * the application-data folder are shared by the whole process.
 */
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

/// <summary>Loads the plug-ins the way the host does, in folders of the test's own.</summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// All tests share this one folder, so files written here, such as caches and jump lists,
    /// outlive a single TestHost.
    /// </summary>
    public static readonly string ApplicationData = Path.Combine(Path.GetTempPath(), "plugins-tests", "appdata");

    /// <summary>
    /// A module initializer runs before any test code, so the variable is set before any code reads
    /// the application-data folder.
    /// </summary>
    [ModuleInitializer]
    internal static void PointApplicationDataAtTemp()
    {
        // Environment.SpecialFolder.ApplicationData follows XDG_CONFIG_HOME on this machine.
        Directory.CreateDirectory(ApplicationData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ApplicationData);
    }

    private readonly StringWriter _log = new();

    public TestHost(Action<string> prepareContent = null, Action<GlobalAppSettings> configure = null)
    {
        // A new GUID per host keeps each test's folders apart.
        Root = Path.Combine(Path.GetTempPath(), "plugins-tests", Guid.NewGuid().ToString("N"));
        ContentDir = Path.Combine(Root, "content");
        DataDir = Path.Combine(Root, "data");
        Directory.CreateDirectory(ContentDir);
        Directory.CreateDirectory(DataDir);
        // prepareContent runs before settings exist, and configure runs before the host, so the
        // plugins see both at startup.
        prepareContent?.Invoke(this.ContentDir);
        Settings = new GlobalAppSettings(DataDir);
        configure?.Invoke(Settings);
        // The writer is switched before the host starts so that startup messages land in Log too.
        ApplicationLog.Writer = _log;
        Host = new PluginHost(typeof(Plugins.Acrobat.AcrobatRetreiver).Assembly, ContentDir, Settings);
    }

    public string Root { get; }
    public string ContentDir { get; }
    public string DataDir { get; }
    public GlobalAppSettings Settings { get; }
    public PluginHost Host { get; }
    public string Log => _log.ToString();

    /// <summary>
    /// Single throws when there is no retriever of type T or more than one.
    /// </summary>
    public T Retriever<T>() => Host.DocumentRetreivers.OfType<T>().Single();

    /// <summary>Waits up to ten seconds for what a background step sets.</summary>
    public static void WaitFor(Func<bool> done)
    {
        // Up to 100 checks 100 ms apart; it returns quietly if done never becomes true.
        for (var wait = 0; wait < 100 && !done(); wait++)
            Thread.Sleep(100);
    }

    public void Dispose()
    {
        // The host is disposed first so its watchers let go of the files before Root is deleted.
        Host.Dispose();
        ApplicationLog.Writer = Console.Error;
        Directory.Delete(Root, true);
    }
}
