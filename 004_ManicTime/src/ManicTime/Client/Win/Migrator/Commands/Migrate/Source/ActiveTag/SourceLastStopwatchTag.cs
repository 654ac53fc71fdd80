/*
 * Mutable holder for one tag array and one notes string; both start as null, and the array is
 * stored by reference rather than copied.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastStopwatchTag
    {
        private string[] lastTags;
        private string lastNotes;

        public string[] LastTags
        {
            get => lastTags;
            set => lastTags = value;
        }

        public string LastNotes
        {
            get => lastNotes;
            set => lastNotes = value;
        }
    }
}
