/*
 * Mutable record for one list of tag combinations, shaped for the document database. The metadata
 * hook fills TagCombinationListId and CacheTimestamp after a save, while Timestamp is the unique
 * key.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagCombinationListDto
    {
        /// <summary>
        /// Stays zero until a save's metadata hook assigns it.
        /// </summary>
        private int tagCombinationListId;
        private string timestamp;
        private string cacheTimestamp;
        private TagCombinationDto[] tagCombinations;

        public int TagCombinationListId
        {
            get => tagCombinationListId;
            set => tagCombinationListId = value;
        }

        public string Timestamp
        {
            get => timestamp;
            set => timestamp = value;
        }

        public string CacheTimestamp
        {
            get => cacheTimestamp;
            set => cacheTimestamp = value;
        }

        public TagCombinationDto[] TagCombinations
        {
            get => tagCombinations;
            set => tagCombinations = value;
        }
    }
}
