/*
 * Code-behind for the wizard view that adds an Outlook calendar source timeline.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}
