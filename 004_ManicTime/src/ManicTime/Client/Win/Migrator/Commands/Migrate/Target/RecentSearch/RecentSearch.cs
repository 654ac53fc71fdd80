/*
 * Holds one recent search: the text that was searched and the key of the timeline it belongs to.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    public class RecentSearch
    {
        public RecentSearch(string searchText, string timelineKey)
        {
            SearchText = searchText;
            TimelineKey = timelineKey;
        }

        public string SearchText { get; set; }
        public string TimelineKey { get; set; }
    }
}
