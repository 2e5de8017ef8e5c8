/*
 * Tests for the PDF and browser trackers. BluebeamRevuTests write a binary GlobalCache.db into a
 * per-version folder under the shared application-data folder and give it a chosen last-write
 * time. AcrobatTests rely on COM being unavailable, so the first step fails. BraveTests register
 * fake automation trees for window handles with AutomationElement.SetWindow. They also reach
 * IsPrivateMode through reflection.
 */
using System.Reflection;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins.Acrobat;
using Plugins.BluebeamRevu;
using Plugins.Brave;
using Plugins.Common;
using UIAComWrapper;
using Xunit;

namespace Plugins.Tests;

public class BluebeamRevuTests
{
    /// <summary>
    /// The version is part of the path, so tests that use 30, 31 and 32 each have their own file.
    /// </summary>
    private static string CacheFile(int version) =>
        Path.Combine(TestHost.ApplicationData, $"Bluebeam\\Revu\\{version}\\Revu\\GlobalCache.db");

    /// <summary>
    /// Layout written: a uint 1, a zero long and the entry count. Each entry is a zero long, false,
    /// the directory and file name as length-prefixed UTF-8 strings, the write time in ticks, an
    /// int 1 and two more strings.
    /// </summary>
    private static void WriteCache(int version, DateTime lastWriteUtc, params (string Directory, string FileName, DateTime Written)[] entries)
    {
        var path = CacheFile(version);
        using (var writer = new BinaryWriter(File.Create(path), Encoding.UTF8))
        {
            writer.Write(1u);
            writer.Write(0L);
            writer.Write((uint)entries.Length);
            foreach (var entry in entries)
            {
                writer.Write(0L);
                writer.Write(false);
                writer.Write(entry.Directory);
                writer.Write(entry.FileName);
                writer.Write(entry.Written.Ticks);
                writer.Write(1);
                writer.Write("category");
                writer.Write("owner ");
            }
        }
        // Each call sets a different past time, so a rewrite shows up as a changed timestamp,
        // which makes the retriever read the index again.
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
    }

    /// <summary>
    /// ProductMajorPart picks which versioned cache file is read.
    /// </summary>
    private static DocumentInfo Ask(TestHost test, string title, int? version) =>
        test.Retriever<BluebeamRevuRetriever>().GetDocument(new ApplicationInfo { ProcessName = "Revu", WindowTitle = title, ProductMajorPart = version });

    [Fact]
    public void Document_NewestEntryOfTheTitlesPdfWins()
    {
        WriteCache(31, DateTime.UtcNow.AddHours(-1),
            ("/docs/old", "plan.pdf", new DateTime(2026, 1, 1)),
            ("/docs/new", "plan.pdf", new DateTime(2026, 6, 1)),
            ("/docs", "spec.pdf", new DateTime(2026, 3, 1)));
        using var test = new TestHost();

        // Of the two plan.pdf entries the one with the later Written wins. The group is the file
        // name and the type is "PDF documents".
        var document = Ask(test, "plan.pdf - Bluebeam Revu", 31);

        Assert.Equal(("plan.pdf", "/docs/new/plan.pdf", "PDF documents"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // A title that is just the file name works too.
        Assert.Equal("/docs/spec.pdf", Ask(test, "spec.pdf", 31).DocumentName);
        Assert.Null(Ask(test, "notes.txt - Bluebeam Revu", 31));
        // Without a version no cache file can be chosen, so there is no document.
        Assert.Null(Ask(test, "plan.pdf - Bluebeam Revu", null));
        Assert.Null(test.Retriever<BluebeamRevuRetriever>().GetDocument(new ApplicationInfo { ProcessName = "acrobat", WindowTitle = "plan.pdf", ProductMajorPart = 31 }));
    }

    [Fact]
    public void Document_IndexIsReadAgainWhenTheFileChanges()
    {
        WriteCache(32, DateTime.UtcNow.AddHours(-2), ("/a", "plan.pdf", new DateTime(2026, 1, 1)));
        using var test = new TestHost();
        Assert.Equal("/a/plan.pdf", Ask(test, "plan.pdf - Revu", 32).DocumentName);

        WriteCache(32, DateTime.UtcNow.AddHours(-1), ("/b", "plan.pdf", new DateTime(2026, 1, 1)));

        Assert.Equal("/b/plan.pdf", Ask(test, "plan.pdf - Revu", 32).DocumentName);
    }

    [Fact]
    public void Document_MissingCacheFileIsLoggedOnce()
    {
        // The delete makes sure no earlier run left a version 30 cache behind.
        File.Delete(CacheFile(30));
        using var test = new TestHost();

        Assert.Null(Ask(test, "plan.pdf - Revu", 30));
        Assert.Null(Ask(test, "plan.pdf - Revu", 30));

        // The second ask is a miss too, but the missing file is only logged on the first.
        Assert.Single(test.Log.Split('\n'), line => line.Contains("does not exist"));
    }
}

public class AcrobatTests
{
    [Fact]
    public void Document_OnlyAcrobatIsAskedAndItsAnswerIsReusedForTheSameTitle()
    {
        using var test = new TestHost();
        var retriever = test.Retriever<AcrobatRetreiver>();
        var started = test.Log;

        // Processes other than Acrobat are turned away without writing to the log.
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "chrome", WindowTitle = "a.pdf" }));
        Assert.Equal(started, test.Log);

        // No COM here: the first step fails, is logged and gives null.
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "Acrobat", WindowTitle = "a.pdf" }));
        var logged = test.Log;
        // Only the text logged after start is checked for the error.
        Assert.Contains("[ERROR]", logged[started.Length..]);
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "Acrobat", WindowTitle = "a.pdf" }));
        // The same title again returns the cached null without logging anything new.
        Assert.Equal(logged, test.Log);
    }
}

public class BraveTests
{
    /// <summary>
    /// A pane with no name or value, holding the given children.
    /// </summary>
    private static AutomationElement Pane(params AutomationElement[] children) => new(ControlType.Pane, "", null, children);

    /// <summary>
    /// An Edit named "Address" holding text, nested as ToolBar, then Group, then Edit.
    /// </summary>
    private static AutomationElement AddressBar(string text) =>
        new(ControlType.ToolBar, "", null, new AutomationElement(ControlType.Group, "", null, new AutomationElement(ControlType.Edit, "Address", text)));

    [Fact]
    public void Automation_ReadsTheAddressBarOfEachLayout()
    {
        var handle89 = new IntPtr(8901);
        var handle92 = new IntPtr(9201);
        // The 89 layout reaches the address bar through four nested panes. The 92 layout puts a
        // button first and one more pane before it.
        AutomationElement.SetWindow(handle89, Pane(Pane(Pane(Pane(AddressBar("example.com/page?q=1"))))));
        AutomationElement.SetWindow(handle92, Pane(Pane(Pane(Pane(new AutomationElement(ControlType.Button), Pane(AddressBar("https://docs.example.org/a")))))));

        var document = new Brave89Automation(NullLoggerFactory.Instance).GetDocumentFromProcess(handle89);
        Assert.Equal(("example.com", "http://example.com/page?q=1", "Url"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Equal("https://docs.example.org/a", new Brave92Automation(NullLoggerFactory.Instance).GetDocumentFromProcess(handle92).DocumentName);
        // Each layout misses a step of the other.
        Assert.Null(new Brave92Automation(NullLoggerFactory.Instance).GetDocumentFromProcess(handle89));
        Assert.False(new Brave89Automation(NullLoggerFactory.Instance).TestRules(handle92));
    }

    /// <summary>
    /// https text is kept as is. A bare host gets http and a trailing slash. Text with a space, a
    /// host with no dot, other schemes and empty text give null.
    /// </summary>
    [Theory]
    [InlineData("https://a.example.com/x", "https://a.example.com/x")]
    [InlineData("example.com", "http://example.com/")]
    [InlineData("two words", null)]
    [InlineData("localhost", null)]
    [InlineData("ftp://example.com/file", null)]
    [InlineData("", null)]
    public void Helpers_ParseDocumentUrl(string text, string expected) =>
        Assert.Equal(expected, BraveHelpers.ParseDocumentUrl(text)?.ToString());

    [Fact]
    public void Helpers_OnlyBraveIsBrave()
    {
        Assert.True(BraveHelpers.IsBraveProcess("Brave"));
        Assert.False(BraveHelpers.IsBraveProcess("chrome"));
        // A null name gives false rather than throwing.
        Assert.False(BraveHelpers.IsBraveProcess(null));
    }

    [Fact]
    public void Trackers_OtherProcessesGiveNullAndBraveStopsAtTheHiddenVersionBounds()
    {
        using var test = new TestHost();
        var status = test.Host.StatusProviders.Single();

        // A process that is not Brave gets null before any version lookup.
        Assert.Null(status.GetApplicationStatus(new ActiveProcess { ProcessName = "chrome", ProductMajorPart = 90 }, IntPtr.Zero));
        // For a Brave process, version 90 reaches a lookup with no entry for it, which throws
        // KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => status.GetApplicationStatus(new ActiveProcess { ProcessName = "brave", ProductMajorPart = 90 }, IntPtr.Zero));
        // A window that automation cannot reach counts as not private.
        var isPrivateMode = typeof(Brave70ApplicationStatusProvider).GetMethod("IsPrivateMode", BindingFlags.NonPublic | BindingFlags.Instance);
        // Handle 404 has no registered window.
        Assert.False((bool)isPrivateMode.Invoke(status, [new IntPtr(404)]));
        Assert.Null(test.Retriever<Brave92UrlRetreiver>().GetDocument(new ApplicationInfo { ProcessName = "chrome", ProductMajorPart = 90 }));
        Assert.Throws<KeyNotFoundException>(() => test.Retriever<Brave89UrlRetreiver>().GetDocument(new ApplicationInfo { ProcessName = "brave", ProductMajorPart = 90 }));
    }
}
