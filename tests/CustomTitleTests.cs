/*
 * Tests the custom-title plug-in through the test host, which the plug-in's settings and data
 * folder are given to. Starting the host in a data folder turns any old rule file into the
 * plug-in's local rules file. A settings key switches the jump-list retriever on and off. Window
 * titles pass through tab-separated rules (process name, tab, pattern) to become document info,
 * with results cached per window and rule-file edits picked up later. The jump-list test writes a
 * compound file in the layout the JumpList stub reads.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Example;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    /// <summary>
    /// Settings key of the recent-files option; it is set as the text "true" and as bools, since
    /// the settings snapshot converts text to the type asked for.
    /// </summary>
    private const string RecentFilesSetting = "51c9200c-bacd-4044-ace1-5c890747136a";

    [Fact]
    public void Start_moves_old_rules_to_the_local_rules_file()
    {
        var dataDir = TestHost.NewFolder();
        // An old rule file in the data folder root: process "calc", a tab, then a pattern whose
        // group is captured.
        File.WriteAllText(Path.Combine(dataDir, "ShortcutRuleFile.xml"), "calc\t^Calculator - (.*)$");

        var host = StartIn(dataDir);

        Assert.False(File.Exists(Path.Combine(dataDir, "ShortcutRuleFile.xml")));
        Assert.Equal("calc\t^Calculator - (.*)$", File.ReadAllText(LocalRulesFile(host)));
    }

    [Fact]
    public void Start_writes_the_default_rules_to_a_missing_local_rules_file_and_deletes_old_default_rules()
    {
        // The defaults come from a host started in an empty folder; writing them back as the old
        // file checks that an old file equal to the defaults is removed.
        var defaults = File.ReadAllText(LocalRulesFile(StartIn(TestHost.NewFolder())));
        var dataDir = TestHost.NewFolder();
        File.WriteAllText(Path.Combine(dataDir, "ShortcutRuleFile.xml"), defaults);

        var host = StartIn(dataDir);

        Assert.StartsWith("# ", defaults);
        Assert.False(File.Exists(Path.Combine(dataDir, "ShortcutRuleFile.xml")));
        Assert.Equal(defaults, File.ReadAllText(LocalRulesFile(host)));
    }

    [Fact]
    public void Recent_files_setting_switches_the_jump_list_retriever_as_it_changes()
    {
        var host = TestHost.Create();
        var retriever = host.Services.GetRequiredService<JumpListRecentFileRetriever>();
        // With the key never set, the retriever starts off.
        Assert.False(retriever.IsEnabled);

        host.Settings.Set(RecentFilesSetting, "true");
        Assert.True(retriever.IsEnabled);

        host.Settings.Set(RecentFilesSetting, false);
        Assert.False(retriever.IsEnabled);
    }

    [Fact]
    public void Window_title_through_the_rules_gives_the_document_group_and_name_or_null()
    {
        var host = TestHost.Create();

        var word = host.GetDocument(Window("winword", "report.docx - Word"));
        var notepad = host.GetDocument(Window("notepad", "todo.txt - Notepad"));

        // The Word title gives group "report.docx" but a different document name, while Notepad
        // gives the file name for both; a process with no rule gives null.
        Assert.Equal(("report.docx", "report (Word document)"), (word.DocumentGroupName, word.DocumentName));
        Assert.Equal(("todo.txt", "todo.txt"), (notepad.DocumentGroupName, notepad.DocumentName));
        Assert.Null(host.GetDocument(Window("calc", "Calculator")));
    }

    [Fact]
    public void Same_window_gets_the_cached_document_while_it_keeps_its_title()
    {
        var host = TestHost.Create();
        var first = host.GetDocument(Window("notepad", "todo.txt - Notepad"));

        // Assert.Same checks reference equality, so an unchanged title returns the cached object
        // and a new title makes a new lookup.
        Assert.Same(first, host.GetDocument(Window("notepad", "todo.txt - Notepad")));
        Assert.Equal("notes.txt", host.GetDocument(Window("notepad", "notes.txt - Notepad")).DocumentName);
    }

    [Fact]
    public void Edited_local_rules_file_is_used_by_the_next_lookup()
    {
        var host = TestHost.Create();
        Assert.Null(host.GetDocument(Window("calc", "Calculator - Sum")));

        File.AppendAllText(LocalRulesFile(host), "calc\t^Calculator - (.*)$" + Environment.NewLine);

        DocumentInfo document = null;
        // Polls for up to about ten seconds at 100 ms steps, because the appended rule need not
        // apply on the very next lookup.
        for (var i = 0; i < 100 && document == null; i++)
        {
            Thread.Sleep(100);
            document = host.GetDocument(Window("calc", "Calculator - Sum"));
        }
        Assert.Equal("Sum", document?.DocumentGroupName);
    }

    [Fact]
    public void With_recent_files_on_the_document_name_is_the_full_path_of_the_latest_jump_list_entry()
    {
        var configDir = TestHost.NewFolder();
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so the jump list below lands
        // in this temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configDir);
        var jumpLists = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations"));
        // Two entries share the name report.docx: C:\Old used on the 1st and C:\Docs on the 10th,
        // so C:\Docs is the latest match, while other.docx is newer but does not match the title.
        WriteJumpList(Path.Combine(jumpLists.FullName, "a7bd71699cd38d1c.automaticDestinations-ms"),
            (@"C:\Old\report.docx", new DateTime(2026, 12, 1)), (@"C:\Docs\report.docx", new DateTime(2026, 12, 10)), (@"C:\Docs\other.docx", new DateTime(2026, 12, 12)));
        var host = TestHost.Create();
        host.Settings.Set(RecentFilesSetting, true);

        var document = host.GetDocument(Window("winword", "report.docx - Word"));

        Assert.Equal(@"C:\Docs\report.docx", document.DocumentName);
    }

    private static PluginHost StartIn(string dataDir)
    {
        var settings = new GlobalAppSettings();
        settings.Set(GlobalAppSettings.DataDirKey, dataDir);
        return TestHost.Create(settings);
    }

    private static string LocalRulesFile(PluginHost host) =>
        Path.Combine(host.Settings.GetSnapshot().DataDir(), "Plugins", "CustomTitle", "CustomTitle", "CustomTitleRules.txt");

    /// <summary>
    /// Uses this test process's own id, so the window belongs to a process that exists.
    /// </summary>
    private static ApplicationInfo Window(string processName, string title) =>
        new ApplicationInfo { ProcessName = processName, WindowTitle = title, ProcessId = Environment.ProcessId };

    /// <summary>
    /// A version 4 DestList: the header, then per entry a 128-byte fixed part with the last-used
    /// FILETIME at offset 100, the path length, the UTF-16 path and 4 trailing bytes.
    /// </summary>
    private static void WriteJumpList(string path, params (string Path, DateTime LastUsed)[] entries)
    {
        using var root = RootStorage.Create(path);
        using var writer = new BinaryWriter(root.CreateStream("DestList"));
        // Version 4 is at least 3, so the reader takes 128-byte fixed parts and skips the 4 bytes
        // written after each path.
        writer.Write(4);
        writer.Write(entries.Length);
        // Fills the 32-byte header after the version and the entry count.
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            var fixedPart = new byte[128];
            BitConverter.TryWriteBytes(fixedPart.AsSpan(100), entry.LastUsed.ToFileTimeUtc());
            writer.Write(fixedPart);
            // The length is in UTF-16 characters; the reader doubles it to get the byte count.
            writer.Write((ushort)entry.Path.Length);
            writer.Write(Encoding.Unicode.GetBytes(entry.Path));
            writer.Write(0);
        }
    }
}
