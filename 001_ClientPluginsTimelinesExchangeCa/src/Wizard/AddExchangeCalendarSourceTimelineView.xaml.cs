/*
 * Code-behind for the Exchange calendar wizard page; it only loads the page's XAML.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            this.InitializeComponent();
        }
    }
}
