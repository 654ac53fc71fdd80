/*
 * Mutable shortcut that binds one key character to tag groups and notes. Data packs the tag groups
 * and notes into a single string and unpacks them again. Because Data works on the same fields as
 * TagGroups and Notes, writing through either path changes what the other returns.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts
{
    public class SourceTagShortcut
    {
        private string[] tagGroups;

        private string notes;

        private char key;

        public string[] TagGroups
        {
            get
            {
                return tagGroups;
            }
            set
            {
                tagGroups = value;
            }
        }

        public string Notes
        {
            get
            {
                return notes;
            }
            set
            {
                notes = value;
            }
        }

        public char Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        public static class Alias
        {
            public const string Key = "Key", Data = "Data";
        }

        /// <summary>The shortcut's tags and notes: tag groups separated by commas, then a tab and the notes.</summary>
        public string Data
        {
            // Null tag groups are written as empty. For example, tag groups {"a","b"} with notes
            // "n" give "a,b\tn", and null notes leave just the trailing tab.
            get => string.Join(",", tagGroups ?? new string[0]) + "\t" + notes;
            set
            {
                // A null value is treated as empty, which gives no tag groups and null notes.
                var parts = (value ?? "").Split('\t');
                // Empty entries are dropped, so "a,,b" gives {"a","b"}.
                tagGroups = parts[0].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                // With no tab, notes become null. Text after a second tab is dropped, so notes
                // containing a tab do not survive a round trip.
                notes = parts.Length > 1 ? parts[1] : null;
            }
        }
    }
}
