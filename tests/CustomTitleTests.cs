/*
 * Tests for CustomTitleRetreiver, each run inside its own TestHost. A test sets up files before
 * the plugin starts: local rules go in the content folder through prepareContent, and old rules go
 * in the data folder through configure. It then asks for documents with ApplicationInfo values
 * built by Ask. The jump-list test builds compound files holding a DestList stream under the
 * shared temp application-data folder and turns IsEnabled on. The watcher test runs
 * CustomTitleFileWatcher by itself on a path that holds no backslash.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public class CustomTitleTests
{
    /// <summary>
    /// Tab-separated rows with the columns named in the leading "--" header: process, group
    /// pattern, name pattern, group replacement and name replacement. Asking for process "--" gives
    /// null, so the header row matches nothing.
    /// </summary>
    private const string Rules =
        "-- process\tgroup pattern\t\t\tname pattern\t\tgroup replacement\tname replacement\n" +
        "notepad\t(.+) - Notepad\n" +
        "code\t^\\[(.*)\\] .*$\n" +
        "code\t^(.+) - Visual Studio Code$\t\t\t^(.+) - Visual Studio Code$\t\tproject $1\tfile $1\n";

    /// <summary>
    /// Tests read back what the plugin wrote here, so this path has to be the same one the plugin
    /// uses.
    /// </summary>
    private static string LocalRules(string contentDir) => Path.Combine(contentDir, "Plugin_CustomTitle\\Rules.txt");

    private static string OldRules(string dataDir) => Path.Combine(dataDir, PluginConstants.OldRulesFileName);

    /// <summary>
    /// Newlines are turned into Environment.NewLine, so a later read of the file equals Rules after
    /// the same replacement.
    /// </summary>
    private static void WriteRules(string contentDir, string rules) =>
        File.WriteAllText(LocalRules(contentDir), rules.Replace("\n", Environment.NewLine));

    /// <summary>
    /// processId also becomes the window handle; a distinct id per call keeps the retriever's
    /// per-process memory from carrying one call's answer into the next.
    /// </summary>
    private static DocumentInfo Ask(TestHost test, string process, string title, int processId = 1) =>
        test.Retriever<CustomTitleRetreiver>().GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = processId, WindowHandle = new IntPtr(processId) });

    [Fact]
    public void Start_CreatesTheDefaultRulesFileAndMigratesTheOldOne()
    {
        // With no rules file prepared, starting the host writes the embedded default text.
        using (var fresh = new TestHost())
            Assert.Equal(Resource.Text, File.ReadAllText(LocalRules(fresh.ContentDir)));

        // Old user rules replace the default file.
        var oldRules = "notepad\t(.+) - Notepad";
        // configure runs before PluginHost is built, so the old file is already in place when the
        // plugin starts; the old file is moved into place and deleted.
        using (var test = new TestHost(configure: s => File.WriteAllText(OldRules(s.GetSnapshot().DataDir()), oldRules)))
        {
            Assert.Equal(oldRules, File.ReadAllText(LocalRules(test.ContentDir)));
            Assert.False(File.Exists(OldRules(test.DataDir)));
        }

        // An old file with the default text is dropped; local edits win over an old file.
        using (var test = new TestHost(
            prepareContent: dir => WriteRules(dir, Rules),
            configure: s => File.WriteAllText(OldRules(s.GetSnapshot().DataDir()), oldRules)))
        {
            // Local rules that differ from the default are left alone, and the old file is kept.
            Assert.Equal(Rules.Replace("\n", Environment.NewLine), File.ReadAllText(LocalRules(test.ContentDir)));
            Assert.True(File.Exists(OldRules(test.DataDir)));
        }
        // An old file that only holds the default text is deleted without being copied.
        using (var test = new TestHost(configure: s => File.WriteAllText(OldRules(s.GetSnapshot().DataDir()), Resource.Text)))
            Assert.False(File.Exists(OldRules(test.DataDir)));
    }

    [Fact]
    public void Document_MatchReplaceAndFallThroughRules()
    {
        using var test = new TestHost(prepareContent: dir => WriteRules(dir, Rules));

        // The rule's process "notepad" answers "Notepad". With no name pattern, the name equals
        // the group captured from "report.txt - Notepad".
        var notepad = Ask(test, "Notepad", "report.txt - Notepad");
        Assert.Equal(("report.txt", "report.txt", "Title"), (notepad.DocumentGroupName, notepad.DocumentName, notepad.DocumentType));
        // The first code rule gives no group for this title, so the replace rule answers.
        var code = Ask(test, "code", "main.cs - Visual Studio Code", 2);
        Assert.Equal(("project main.cs", "file main.cs"), (code.DocumentGroupName, code.DocumentName));
        // The bracket rule captures "app" from "[app] main.cs".
        Assert.Equal("app", Ask(test, "code", "[app] main.cs", 3).DocumentGroupName);
        // "Untitled" lacks " - Notepad", and no other notepad rule exists, so there is no
        // document.
        Assert.Null(Ask(test, "notepad", "Untitled", 4));
        Assert.Null(Ask(test, "winword", "report.docx - Word", 5));
        Assert.Null(Ask(test, "--", "x"));
    }

    [Fact]
    public void FileWatcher_RaisesChangedWhenTheRulesFileIsWritten()
    {
        // The local rules path holds a backslash, one file name here, which the watcher's name filter
        // reads as an escape; so the watcher that the retriever starts is tried on a plain path.
        using var test = new TestHost();
        // The path is split into real folders, so the watcher's name filter is just "Rules.txt".
        var file = Path.Combine(test.Root, "local", "Plugin_CustomTitle", "Rules.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, Rules);
        var changed = 0;
        var watcher = new CustomTitleFileWatcher(file);
        // The counter may be raised from a watcher thread, hence Interlocked and Volatile.Read.
        watcher.Changed += (_, _) => Interlocked.Increment(ref changed);
        watcher.Start();

        File.AppendAllText(file, "notepad\t(.+)\n");
        // WaitFor gives up after ten seconds without failing, so the Assert below decides the
        // result.
        TestHost.WaitFor(() => Volatile.Read(ref changed) > 0);
        watcher.Stop();

        Assert.True(changed > 0);
    }

    [Fact]
    public void Document_SwitchedOnTakesTheNewestRecentFileFromTheJumpLists()
    {
        // This folder lies under the redirected application-data folder, so the retriever reads
        // the files written here.
        var folder = Path.Combine(TestHost.ApplicationData, "Microsoft\\Windows\\Recent\\AutomaticDestinations\\");
        Directory.CreateDirectory(folder);
        WriteJumpList(Path.Combine(folder, "editor.automaticDestinations-ms"), 4,
            ("/home/u/old/report.txt", new DateTime(2026, 1, 1)),
            ("/home/u/docs/report.txt", new DateTime(2026, 6, 1)),
            ("/home/u/docs/report.txt.bak", new DateTime(2026, 7, 1)),
            ("/home/u/docs/notes.txt", new DateTime(2026, 2, 1)));
        WriteJumpList(Path.Combine(folder, "viewer.automaticDestinations-ms"), 1,
            ("/home/u/docs/other.txt", new DateTime(2026, 8, 1)),
            ("/home/u/viewer/notes.txt", new DateTime(2026, 9, 1)));

        // The setting is set before the host starts, so the retriever begins with jump lists
        // switched on.
        using var test = new TestHost(prepareContent: dir => WriteRules(dir, Rules), configure: s => s.Set(CustomTitleSettingKeys.IsEnabled, true));

        // The group "report.txt" has to equal the entry's file name. The newer of the two
        // report.txt entries wins, and report.txt.bak is not a match.
        Assert.Equal("/home/u/docs/report.txt", Ask(test, "notepad", "report.txt - Notepad", 42).DocumentName);
        // Asked again, the app id that answered for this process is asked first, though another holds a newer match;
        // where it has none, all are asked.
        Assert.Equal("/home/u/docs/notes.txt", Ask(test, "notepad", "notes.txt - Notepad", 42).DocumentName);
        Assert.Equal("/home/u/docs/other.txt", Ask(test, "notepad", "other.txt - Notepad", 42).DocumentName);
        // No jump list has the file, so the name falls back to the title's group.
        Assert.Equal("missing.txt", Ask(test, "notepad", "missing.txt - Notepad", 43).DocumentName);

        test.Settings.Set(CustomTitleSettingKeys.IsEnabled, false);
        // Once switched off, the name is the plain title group again.
        Assert.Equal("report.txt", Ask(test, "notepad", "report.txt - Notepad", 44).DocumentName);
    }

    /// <summary>
    /// The filter folder itself and files directly inside it count, with case ignored. Deeper
    /// paths, sibling folders that share a prefix, and an empty path do not.
    /// </summary>
    [Theory]
    [InlineData("C:\\Docs", true)]
    [InlineData("c:\\docs\\A.txt", true)]
    [InlineData("C:\\Docs\\sub\\a.txt", false)]
    [InlineData("C:\\Docs2", false)]
    [InlineData("", false)]
    public void IsDirectChild_OfTheFilter(string path, bool expected) =>
        Assert.Equal(expected, JumpListRecentFileRetriever.IsDirectChild(path, "C:\\Docs"));

    /// <summary>
    /// Each DestList stream starts with a 32-byte header: the version, the entry count and 24 zero
    /// bytes. Each entry then has a zeroed fixed part with the FILETIME at offset 100 and the path
    /// length in chars at lengthOffset, then the UTF-16 path, then 4 more zero bytes from version 3
    /// on. For example, a version 4 entry with a 22-char path takes 130 + 44 + 4 = 178 bytes.
    /// </summary>
    private static void WriteJumpList(string path, int version, params (string Path, DateTime LastModified)[] entries)
    {
        var lengthOffset = version >= 3 ? 128 : 112;
        using var data = new MemoryStream();
        // leaveOpen keeps data usable after the writer is disposed, which flushes it.
        using (var writer = new BinaryWriter(data, Encoding.Unicode, true))
        {
            writer.Write(version);
            writer.Write(entries.Length);
            writer.Write(new byte[24]);
            foreach (var entry in entries)
            {
                var fixedPart = new byte[lengthOffset + 2];
                BitConverter.GetBytes(entry.LastModified.ToFileTime()).CopyTo(fixedPart, 100);
                BitConverter.GetBytes((ushort)entry.Path.Length).CopyTo(fixedPart, lengthOffset);
                writer.Write(fixedPart);
                writer.Write(Encoding.Unicode.GetBytes(entry.Path));
                if (version >= 3)
                    writer.Write(0);
            }
        }
        // The bytes become the DestList stream of a compound file, which is where the retriever
        // looks.
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        stream.Write(data.ToArray());
    }
}
