/*
 * Mutable settings that hold only a server id, which is 0 until set.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
    public class SourceServerTagSourceSettings
    {
        private int serverId;

        public int ServerId
        {
            get
            {
                return serverId;
            }
            set
            {
                serverId = value;
            }
        }
    }
}
