/*
 * Pairs a tag array with a notes string. The array reference is stored and returned as given, so a
 * caller's later changes to it remain visible.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class TagNoteCombination
    {
        private readonly string[] tags;

        public string[] Tags
        {
            get { return tags; }
        }

        private readonly string notes;

        public string Notes
        {
            get { return notes; }
        }

        public TagNoteCombination(string[] tags, string notes)
        {
            this.tags = tags;
            this.notes = notes;
        }
    }
}
