/*
 * Mutable timesheet column settings: two display flags and an array of column type numbers. All
 * three are plain setters; the flags start false and the array starts null. The array is stored
 * and returned by reference.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceColumnsViewSave
    {
        private bool includeComments;

        private bool hideZeroResultColumns;

        private int[] columnTypes;

        public bool IncludeComments
        {
            get
            {
                return includeComments;
            }
            set
            {
                includeComments = value;
            }
        }

        public bool HideZeroResultColumns
        {
            get
            {
                return hideZeroResultColumns;
            }
            set
            {
                hideZeroResultColumns = value;
            }
        }

        public int[] ColumnTypes
        {
            get
            {
                return columnTypes;
            }
            set
            {
                columnTypes = value;
            }
        }
    }
}
