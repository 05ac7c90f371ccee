/*
 * Starts one local calendar server per test run and hands out plug-in hosts, each with a private
 * copy of the sample data folder. The static constructor runs on first use, so the server is up
 * and both API base address variables are set before any host is created.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace Tests;

/// <summary>
/// Loads the plug-ins through the example's host, in a data folder of its own, against one
/// calendar stand-in server serving the sample data.
/// </summary>
public static class TestHost
{
    static TestHost()
    {
        ServerPrefix = StartCalendarServer();
    }

    public static string ServerPrefix { get; }

    private static string StartCalendarServer()
    {
        // Binding to port 0 lets the system pick a free port. The port is read back and the
        // listener stopped, so the calendar server can listen there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        CalendarServer.CalendarServer.Start(prefix, Path.Combine(AppContext.BaseDirectory, "sample-data.json"));
        Environment.SetEnvironmentVariable("GRAPH_API_BASE_ADDRESS", prefix + "graph/v1.0/");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_BASE_ADDRESS", prefix + "google/calendar/v3/");
        return prefix;
    }

    /// <summary>
    /// A host whose data folder is a copy of the samples' (Google token, custom title rules).
    /// </summary>
    public static PluginHost Create(GlobalAppSettings settings = null)
    {
        settings ??= new GlobalAppSettings();
        var dataDir = settings.GetSnapshot().DataDir();
        // A data folder already set in the given settings is used as is. Otherwise a new temp
        // folder gets a copy of samples/data, so hosts made with default settings share no files.
        if (dataDir == null)
        {
            dataDir = NewFolder();
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "samples", "data"), dataDir);
            settings.Set(GlobalAppSettings.DataDirKey, dataDir);
        }
        return new PluginHost(settings);
    }

    public static Timeline SampleTimeline(this PluginHost host, string name) =>
        host.CreateTimeline(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", name)));

    public static string NewFolder() => Directory.CreateTempSubdirectory("plugin-tests-").FullName;

    /// <summary>
    /// The stamps are day of month and time, and " (inactive)" is appended when IsActive is false.
    /// </summary>
    public static string Describe(Activity activity) =>
        $"{activity.StartTime:dd HH:mm}-{activity.EndTime:dd HH:mm} {activity.Group.DisplayName}: {activity.DisplayName}{(activity.IsActive ? "" : " (inactive)")}";

    /// <summary>
    /// Recreates each subfolder before copying into it. File.Copy does not overwrite, which is why
    /// Create copies only into a new folder.
    /// </summary>
    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
