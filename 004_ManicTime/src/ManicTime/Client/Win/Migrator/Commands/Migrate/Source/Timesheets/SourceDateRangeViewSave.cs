/*
 * Mutable timesheet date range: a range type plus From and To integers, all starting at their zero
 * value. The setters do no checks, so nothing here keeps From at or below To or ties the two
 * numbers to the range type.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceDateRangeViewSave
    {
        private SourceDateRangeType dateRangeType;

        private int from;

        private int to;

        public SourceDateRangeType DateRangeType
        {
            get
            {
                return dateRangeType;
            }
            set
            {
                dateRangeType = value;
            }
        }

        public int From
        {
            get
            {
                return from;
            }
            set
            {
                from = value;
            }
        }

        public int To
        {
            get
            {
                return to;
            }
            set
            {
                to = value;
            }
        }
    }
}
