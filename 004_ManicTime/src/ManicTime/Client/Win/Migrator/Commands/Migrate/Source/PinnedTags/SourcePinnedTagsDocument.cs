/*
 * Wraps an array of pinned tags, which is stored as given.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags
{
    public class SourcePinnedTagsDocument
    {
        private readonly SourcePinnedTag[] pinnedTags;


        public SourcePinnedTag[] PinnedTags => pinnedTags;


        public SourcePinnedTagsDocument(SourcePinnedTag[] pinnedTags)
        {
            this.pinnedTags = pinnedTags;
        }

        /// <summary>
        /// Returns an empty array instead of null, so callers can enumerate the result without a
        /// null check.
        /// </summary>
        public SourcePinnedTag[] ToPinnedTags() => pinnedTags ?? new SourcePinnedTag[0];
    }
}
