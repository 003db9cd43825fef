/*
 * Bindable wizard row that pairs a calendar folder with a checked flag and raises a change
 * notification only when a value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Assigning the current value returns here, so no notification is raised.
            if (_isChecked == value)
                return;
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;
        set
        {
            // A reference comparison, so an equal but distinct folder instance still raises a
            // change notification.
            if (_outlookCalendarFolder == value)
                return;
            _outlookCalendarFolder = value;
            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        // The empty default handler lets this call run even when nothing has subscribed.
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
