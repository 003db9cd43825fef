/*
 * Code-behind for a WPF view control whose constructor only loads its XAML markup.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            // Named elements from the markup exist only after this call.
            InitializeComponent();
        }
    }
}
