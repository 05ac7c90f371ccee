/*
 * Bindable wizard row that pairs a check state with a nullable Outlook calendar folder; each
 * setter raises PropertyChanged only when the value differs from the current one.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder? _outlookCalendarFolder;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
            {
                return;
            }
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    public OutlookCalendarFolder? OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;
        set
        {
            if (_outlookCalendarFolder == value)
            {
                return;
            }
            _outlookCalendarFolder = value;
            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starts as an empty delegate, so OnPropertyChanged can invoke it without a null check when
    /// nobody has subscribed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
}
