// Stand-in for the host program: its day view and report interfaces, wizard base types, views,
// translator, timeline message client and secret store, with only the members the plug-ins call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, Group[] groups)
        {
            Activities = activities;
            Folders = folders;
            Groups = groups;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public Group[] Groups { get; }
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    /// <summary>
    /// Supplies a timeline's activities to searches and reports; dates are day numbers, days since
    /// 0001-01-01.
    /// </summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>
    /// The host shows these in message boxes; the stand-in writes them to the log.
    /// </summary>
    public static class ViewHelper
    {
        public static void ShowMessage(object owner, string title, string text, MessageButtons buttons) => ApplicationLog.WriteInfo("{0}: {1}", title, text);

        public static void ShowError(object owner, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);
        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public abstract bool IsLastPage { get; }
        public abstract WizardModel<TState> GetNextPage();

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute = true;

        public DelegateCommand(Action execute) => this.execute = execute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>
    /// The stand-in has no translations: every key is shown as itself.
    /// </summary>
    public class Translation : Finkit.ManicTime.Common.ITranslator
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => GetTranslation(key);

        public string GetTranslation(string key) => key;
    }

    public static class TranslationKeys
    {
        public const string Auth365Wizard_Welcome_TimelineName = nameof(Auth365Wizard_Welcome_TimelineName);
        public const string NoCalendarsSelected_Title = nameof(NoCalendarsSelected_Title);
        public const string NoCalendarsSelected_Text = nameof(NoCalendarsSelected_Text);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>
    /// Saves timelines to the host's store; the stand-in keeps them in memory by key.
    /// </summary>
    public class TimelinesMessageClient
    {
        public ConcurrentDictionary<string, Timeline> SavedTimelines { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp++;
            SavedTimelines[timeline.TimelineKey ?? ""] = timeline;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>
    /// Decrypts secrets that timelines store.
    /// </summary>
    public interface IPE
    {
        string Decrypt(string encrypted);
    }

    /// <summary>
    /// The stand-in's secrets are plain Base64 of their UTF-8 text, not encrypted.
    /// </summary>
    public class Base64PE : IPE
    {
        public string Decrypt(string encrypted) => Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>
        /// Attaches to a running COM server by its ProgID (Windows only).
        /// </summary>
        public static object GetActiveObject(string progId)
        {
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
            GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
            return instance;
        }

        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }
}
