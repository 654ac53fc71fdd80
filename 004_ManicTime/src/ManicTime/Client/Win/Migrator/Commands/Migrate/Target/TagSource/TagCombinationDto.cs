/*
 * Pairs a tag array with notes, both fixed at construction; Tags returns the stored array itself,
 * so callers can still change its elements.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagCombinationDto
    {
        private readonly string[] tags;
        private readonly string notes;

        public string[] Tags => tags;

        public string Notes => notes;

        public TagCombinationDto(string[] tags, string notes)
        {
            this.tags = tags;
            this.notes = notes;
        }
    }
}
