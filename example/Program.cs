using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Usage: example [--set KEY=VALUE]... COMMAND
//   types                                   the registered timeline types, source types and document retrievers
//   dayview TIMELINE.json DAY               a day view loader's activities for one day (yyyy-MM-dd)
//   fetch TIMELINE.json FIRSTDAY LASTDAY    an activity fetcher's activities over those days
//   document PROCESS TITLE [PROCESSID]      the document retrievers' document for a window
// Settings: DataDir (default ./data), DayStartShift (hh:mm:ss), and any key a plug-in reads.
var settings = new GlobalAppSettings();
settings.Set(GlobalAppSettings.DataDirKey, Path.GetFullPath("data"));
var arguments = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--set")
    {
        var setting = args[++i].Split('=', 2);
        settings.Set(setting[0], setting[0] == GlobalAppSettings.DataDirKey ? Path.GetFullPath(setting[1]) : setting[1]);
    }
    else
        arguments.Add(args[i]);
}

var host = new PluginHost(settings);
try
{
    switch (arguments[0])
    {
        case "types":
            foreach (var line in host.ListTypes())
                Console.WriteLine(line);
            break;
        case "dayview":
            var (activities, error) = host.LoadDayView(host.CreateTimeline(File.ReadAllText(arguments[1])), ParseDay(arguments[2]));
            if (error != null)
                throw error;
            Print(activities);
            break;
        case "fetch":
            Print(host.Fetch(host.CreateTimeline(File.ReadAllText(arguments[1])), ParseDay(arguments[2]), ParseDay(arguments[3])));
            break;
        case "document":
            var processId = arguments.Count > 3 ? int.Parse(arguments[3], CultureInfo.InvariantCulture) : Environment.ProcessId;
            var document = host.GetDocument(new ApplicationInfo { ProcessName = arguments[1], WindowTitle = arguments[2], ProcessId = processId });
            Console.WriteLine(document == null ? "no document" : $"document group: {document.DocumentGroupName}; document: {document.DocumentName}");
            break;
    }
}
catch (Exception error)
{
    // A loader's or fetcher's error, as the host would show it.
    Console.WriteLine($"error: {error.GetBaseException().Message}");
    return 1;
}
return 0;

static DateTime ParseDay(string day) => DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);

static void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  [{activity.Group?.DisplayName}]  {activity.DisplayName}{(activity.IsActive ? "" : "  (inactive)")}");
}
