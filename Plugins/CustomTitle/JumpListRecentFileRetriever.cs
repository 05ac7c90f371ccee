using System.Diagnostics;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds a document's full path in the recent-items jump lists of Windows.
/// </summary>
public class JumpListRecentFileRetriever
{
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _jumpLists = new();
    private volatile bool _isEnabled;

    public bool IsEnabled => _isEnabled;

    public void SetIsEnabled(bool isEnabled)
    {
        _isEnabled = isEnabled;
    }

    /// <summary>
    /// The full path of the most recently used jump list entry whose file name is the given name,
    /// or null; and whether the process and its executable were found.
    /// </summary>
    public (string, bool) GetRecentFilePathDocument(string name, int processId)
    {
        string executablePath;
        try
        {
            executablePath = Process.GetProcessById(processId).MainModule?.FileName;
        }
        catch (Exception)
        {
            // The process has ended, or its modules cannot be read.
            return (null, false);
        }

        if (executablePath == null)
        {
            return (null, false);
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        if (!Directory.Exists(folder))
        {
            return (null, true);
        }

        // Jump lists hold Windows paths, so the file name follows the last backslash.
        var recentEntry = Directory.GetFiles(folder, "*.automaticDestinations-ms")
            .SelectMany(file => Load(file).AutomaticDestination.DestListEntries)
            .Where(entry => string.Equals(entry.Path.Split('\\', '/')[^1], name, StringComparison.OrdinalIgnoreCase))
            .MaxBy(entry => entry.LastUsed);
        return (recentEntry?.Path, true);
    }

    /// <summary>
    /// A jump list is read again only when its file changed since it was last read.
    /// </summary>
    private AutomaticDestinationWithTimestamp Load(string file)
    {
        var timestamp = File.GetLastWriteTimeUtc(file);
        if (!_jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != timestamp)
        {
            jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
            _jumpLists[file] = jumpList;
        }

        return jumpList;
    }
}
