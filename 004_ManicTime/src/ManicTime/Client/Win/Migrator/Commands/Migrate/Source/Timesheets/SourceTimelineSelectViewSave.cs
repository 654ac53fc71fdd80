/*
 * Mutable list of selected timeline strings for a timesheet view. It is null until set, and the
 * array is stored and returned by reference.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceTimelineSelectViewSave
    {
        private string[] selectedTimelines;

        public string[] SelectedTimelines
        {
            get
            {
                return selectedTimelines;
            }
            set
            {
                selectedTimelines = value;
            }
        }
    }
}
