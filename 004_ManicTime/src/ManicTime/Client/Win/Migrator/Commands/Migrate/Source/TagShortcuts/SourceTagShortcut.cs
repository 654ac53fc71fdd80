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
    }
}
