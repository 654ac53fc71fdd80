/*
 * Mutable holder for two parallel sets of last-used values, one for work periods and one for break
 * periods, each made of a tag array and a notes string. All four members are plain get/set with no
 * defaults, so anything left unset stays null, and arrays are stored by reference.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastPomodoroTag
    {
        private string[] lastWorkTags;
        private string lastWorkNotes;

        private string[] lastBreakTags;
        private string lastBreakNotes;

        public string[] LastWorkTags
        {
            get => lastWorkTags;
            set => lastWorkTags = value;
        }

        public string LastWorkNotes
        {
            get => lastWorkNotes;
            set => lastWorkNotes = value;
        }

        public string[] LastBreakTags
        {
            get => lastBreakTags;
            set => lastBreakTags = value;
        }

        public string LastBreakNotes
        {
            get => lastBreakNotes;
            set => lastBreakNotes = value;
        }
    }
}
