/*
 * Holds one calendar offered in the wizard; only IsChecked raises PropertyChanged, and only when
 * its value actually changes.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class Office365CalendarViewModelItem : INotifyPropertyChanged
{
    private bool _isChecked;

    public string Id { get; set; }
    public string Name { get; set; }
    public Color CalendarColor { get; set; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
                return;
            _isChecked = value;
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    /// <summary>
    /// Because the event starts with an empty delegate, the raise in IsChecked needs no null check
    /// even when nobody subscribes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
