/*
 * Enums for the source documents. The explicit numbers fix how stored integers map to members, so
 * reordering members would not change existing data.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.AutoTagTimeline.Dto
{
    public enum ApplyTo
    {
        All = 0,
        Selected = 1,
        NotSelected = 2,
    }
    public enum AutoTagType
    {
        Regular = 0,
        Absorb = 1,
        Append = 2,
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
    public enum FreshBooksSyncGroupOption
    {
        DayTagNote = 0,
        DayTagCombinedNotes = 1,
        DayTagWithoutNotes = 2,
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    public enum ApproveServerTagsType
    {
        None = 0,
        Warn = 1,
        Strict = 2,
        /// <summary>
        /// This member and the two after it have no explicit values, so they take 3, 4 and 5 in
        /// declaration order. Inserting a member before them would shift those stored numbers.
        /// </summary>
        AddAllTagsAndSync,
        AddAllTags,
        DidntReplyToRequest,
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public enum SourceDateRangeType
    {
        Today = 0,
        Week = 1,
        Month = 2,
        Year = 3,
        WeekToDate = 4,
        MonthToDate = 5,
        YearToDate = 6,
        PreviousWeek = 7,
        PreviousMonth = 8,
        PreviousYear = 9,
        Last7Days = 10,
        Last30Days = 11,
        LastYear = 12,
        Custom = 13,
        MaxRange = 14,
    }
}
