/*
 * Immutable record of one pinned tag: its group strings, notes, billable and approved flags, and
 * an integer pin index, all fixed by the constructor.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags
{
    public class SourcePinnedTag
    {
        private readonly string[] groups;
        private readonly string notes;
        private readonly bool isBillable;
        private readonly bool isApproved;
        private readonly int pinIndex;


        public string[] Groups => groups;
        public string Notes => notes;
        public bool IsBillable => isBillable;
        public bool IsApproved => isApproved;
        public int PinIndex => pinIndex;


        /// <summary>
        /// The constructor takes isBillable before notes, which differs from the field order, so
        /// positional callers must follow this signature.
        /// </summary>
        public SourcePinnedTag(string[] groups, bool isBillable, string notes, bool isApproved, int pinIndex)
        {
            this.groups = groups;
            this.notes = notes;
            this.isBillable = isBillable;
            this.isApproved = isApproved;
            this.pinIndex = pinIndex;
        }
    }
}
