/*
 * Watches a single file path and raises Changed when that file, or the folder holding it, changes
 * on disk. Two FileSystemWatchers are rooted at the folder above the file's folder and include
 * subdirectories. Their events go to private handlers, which compare full paths case-insensitively
 * and then call OnChanged. Start and Stop share one lock, and Start calls Stop first, so calling
 * Start again replaces the watchers instead of adding more. A small immutable class pairs an
 * AutomaticDestination with a timestamp.
 */
using System;
using System.IO;
using System.Threading;
using JumpList.Automatic;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    /// <summary>
    /// Serializes Start, Stop and the file-event handler, so a callback never sees watchers that
    /// are half built or half torn down.
    /// </summary>
    object mLockObject = new object();

    /// <summary>
    /// Begins as an empty delegate, so OnChanged can invoke it without a null check even when
    /// nobody has subscribed.
    /// </summary>
    EventHandler mChangedEventHandler = delegate { };

    /// <summary>
    /// mFileWatcherFolder filters events by the file's name, while mFileWatcherFile sees renames of
    /// any entry.
    /// </summary>
    FileSystemWatcher mFileWatcherFile;
    FileSystemWatcher mFileWatcherFolder;
    readonly string mFilePath;
    readonly string mFileName;
    readonly string mFolderPath;
    readonly string mParentFolderPath;

    /// <summary>
    /// Subscribing and unsubscribing need no lock. Each loop retries CompareExchange until no other
    /// thread has replaced the delegate between the read and the swap.
    /// </summary>
    public event EventHandler Changed
    {
        add
        {
            EventHandler original, comparand;
            original = mChangedEventHandler;
            do
            {
                comparand = original;
                original = Interlocked.CompareExchange(ref mChangedEventHandler, comparand + value, comparand);
            } while (original != comparand);
        }
        remove
        {
            EventHandler original, comparand;
            original = mChangedEventHandler;
            do
            {
                comparand = original;
                original = Interlocked.CompareExchange(ref mChangedEventHandler, comparand - value, comparand);
            } while (original != comparand);
        }
    }

    /// <summary>
    /// Only splits the path and does no I/O. For example, C:\a\b\t.txt gives the name t.txt, the
    /// folder C:\a\b and the parent C:\a.
    /// </summary>
    public CustomTitleFileWatcher(string path)
    {
        mFilePath = path;
        mFileName = Path.GetFileName(path);
        mFolderPath = Path.GetDirectoryName(path);
        mParentFolderPath = Path.GetDirectoryName(mFolderPath);
    }

    /// <summary>
    /// Start watching files.
    /// Remember to call Stop before application exit.
    /// </summary>
    public void Start()
    {
        lock (mLockObject)
        {
            // Stop takes the same lock again, which Monitor allows on the same thread.
            Stop();

            try
            {
                // Matches the file name in every subdirectory, so a same-named file elsewhere also
                // raises events; the handler keeps only the exact path.
                mFileWatcherFolder = new FileSystemWatcher(mParentFolderPath, mFileName);
                mFileWatcherFolder.IncludeSubdirectories = true;
                mFileWatcherFolder.Changed += mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.Deleted += mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.Renamed += mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.Created += mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.EnableRaisingEvents = true;

                // No filter is set, so renames of the watched folder itself are reported.
                mFileWatcherFile = new FileSystemWatcher(mParentFolderPath);
                mFileWatcherFile.IncludeSubdirectories = true;
                mFileWatcherFile.Renamed += mEventHandler_RenamedEventHandler;
                mFileWatcherFile.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                //log exception when something went wrong with start
                ApplicationLog.WriteError(ex);
            }
        }
    }

    public void Stop()
    {
        lock (mLockObject)
        {
            if (mFileWatcherFolder != null)
            {
                // Event raising is turned off before the handlers are detached and the watcher is
                // disposed.
                mFileWatcherFolder.EnableRaisingEvents = false;
                mFileWatcherFolder.Changed -= mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.Deleted -= mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.Renamed -= mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.Created -= mEventHandler_FileSystemEventHandler;
                mFileWatcherFolder.Dispose();
                mFileWatcherFolder = null;
            }
            if (mFileWatcherFile != null)
            {
                mFileWatcherFile.EnableRaisingEvents = false;
                mFileWatcherFile.Renamed -= mEventHandler_RenamedEventHandler;
                mFileWatcherFile.Dispose();
                mFileWatcherFile = null;
            }
        }
    }

    private void mEventHandler_FileSystemEventHandler(object sender, FileSystemEventArgs e)
    {
        lock (mLockObject)
        {
            // Drops events that arrive after Stop has run.
            if (mFileWatcherFolder == null)
            {
                return;
            }

            if (string.Compare(e.FullPath, mFilePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnChanged();
            }
        }
    }

    private void mEventHandler_RenamedEventHandler(object sender, RenamedEventArgs e)
    {
        // Fires when the watched folder is renamed away while the file exists under the new name.
        // It also fires when a folder is renamed to the watched path while the file is inside, or
        // when the file itself is renamed away.
        if ((string.Compare(e.OldFullPath, mFolderPath, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, mFileName)))
            || (string.Compare(e.FullPath, mFolderPath, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, mFileName)))
            || (string.Compare(e.OldFullPath, mFilePath, StringComparison.OrdinalIgnoreCase) == 0))
        {
            OnChanged();
        }
    }

    void OnChanged()
    {
        // Runs subscribers on the watcher's callback thread.
        mChangedEventHandler(this, EventArgs.Empty);
    }
}

public class AutomaticDestinationWithTimestamp
{
    private readonly AutomaticDestination _automaticDestination;
    private readonly DateTime _timestamp;

    public AutomaticDestination AutomaticDestination => _automaticDestination;
    public DateTime Timestamp => _timestamp;

    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
        _automaticDestination = automaticDestination;
        _timestamp = timestamp;
    }
}
