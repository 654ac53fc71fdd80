using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Initializes a new instance of the AddOutlookCalendarSourceTimelineView class.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
