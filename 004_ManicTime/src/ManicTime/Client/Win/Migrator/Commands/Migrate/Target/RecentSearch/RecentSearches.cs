/*
 * Wraps an array of RecentSearch items so the whole list is stored as a single document.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    public class RecentSearches
    {
        public RecentSearches(RecentSearch[] searches)
        {
            Searches = searches;
        }

        public RecentSearch[] Searches { get; set; }
    }
}
