using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Remembers the document found for the window last asked about (its process and title) while
/// that window keeps its title.
/// </summary>
public class RecentFileCache
{
    private const int MaxJumpListFileRetries = 3;

    private string _processName;
    private string _windowTitle;
    private DocumentInfo _document;
    private int _jumpListFileRetries;

    /// <summary>
    /// The cached document while the window is the same; another window or a changed title clears
    /// the cache and the retry count, and gives null.
    /// </summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (application.ProcessName == _processName && application.WindowTitle == _windowTitle)
        {
            return _document;
        }

        _processName = application.ProcessName;
        _windowTitle = application.WindowTitle;
        _document = null;
        _jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo document)
    {
        _processName = application.ProcessName;
        _windowTitle = application.WindowTitle;
        _document = document;
    }

    /// <summary>
    /// Counts a lookup of the current window that found no recent file; true once more than a few
    /// lookups did.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool countLookup)
    {
        if (countLookup)
        {
            _jumpListFileRetries++;
        }

        return _jumpListFileRetries > MaxJumpListFileRetries;
    }
}
