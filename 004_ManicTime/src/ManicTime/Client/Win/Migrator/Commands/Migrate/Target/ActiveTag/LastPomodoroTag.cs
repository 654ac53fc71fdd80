/*
 * Pairs two tag-and-note combinations, one for work and one for break, into a single stored
 * document.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastPomodoroTag
    {
        public TagNoteCombination WorkTag { get; set; }

        public TagNoteCombination BreakTag { get; set; }

        public LastPomodoroTag(TagNoteCombination workTag, TagNoteCombination breakTag)
        {
            this.WorkTag = workTag;
            this.BreakTag = breakTag;
        }
    }
}
