/*
 * Mutable saved timesheet view. It is made of separate settings objects for date range, columns,
 * timeline selection and rounding, plus a total type, filter text, a time-format flag, a name and
 * a name translation key. Each settings object is stored by reference and starts null, so code
 * reading a timesheet must handle any of them being missing. Alias lists column names that this
 * class itself never reads.
 */
using Finkit.ManicTime.Shared.TimeSheet;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceTimeSheet
    {
        private SourceDateRangeViewSave dateRangeViewSave;

        /// <summary>
        /// Holds the TotalType enum's zero value until set.
        /// </summary>
        private TotalType totalByViewSave;

        private SourceColumnsViewSave columnsViewSave;

        private SourceTimelineSelectViewSave timelineSelectViewSave;

        private SourceRoundViewSave roundViewSave;

        /// <summary>
        /// Filter text is stored as given, with no parsing or checks.
        /// </summary>
        private string filter;

        private bool useTimeFormat;

        /// <summary>
        /// Name and NameTranslationKey are independent fields, and either may be null.
        /// </summary>
        private string name;

        private string nameTranslationKey;

        public SourceDateRangeViewSave DateRangeViewSave
        {
            get
            {
                return dateRangeViewSave;
            }
            set
            {
                dateRangeViewSave = value;
            }
        }

        public TotalType TotalByViewSave
        {
            get
            {
                return totalByViewSave;
            }
            set
            {
                totalByViewSave = value;
            }
        }

        public SourceColumnsViewSave ColumnsViewSave
        {
            get
            {
                return columnsViewSave;
            }
            set
            {
                columnsViewSave = value;
            }
        }

        public SourceTimelineSelectViewSave TimelineSelectViewSave
        {
            get
            {
                return timelineSelectViewSave;
            }
            set
            {
                timelineSelectViewSave = value;
            }
        }

        public SourceRoundViewSave RoundViewSave
        {
            get
            {
                return roundViewSave;
            }
            set
            {
                roundViewSave = value;
            }
        }

        public string Filter
        {
            get
            {
                return filter;
            }
            set
            {
                filter = value;
            }
        }

        public bool UseTimeFormat
        {
            get
            {
                return useTimeFormat;
            }
            set
            {
                useTimeFormat = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string NameTranslationKey
        {
            get
            {
                return nameTranslationKey;
            }
            set
            {
                nameTranslationKey = value;
            }
        }

        public static class Alias
        {
            public const string Id = "Id", Key = "Key", Name = "Name", TimeZone = "TimeZone", Attributes = "Attributes", DataDictionary = "DataDictionary";
        }

    }
}
