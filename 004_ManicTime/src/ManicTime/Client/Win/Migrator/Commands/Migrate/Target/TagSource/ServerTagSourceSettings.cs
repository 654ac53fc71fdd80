/*
 * Holds one server identifier as a mutable setting, set first by the constructor through the
 * property setter.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class ServerTagSourceSettings
    {
        private string serverId;

        public string ServerId
        {
            get => serverId;
            set => serverId = value;
        }

        public ServerTagSourceSettings(string serverId)
        {
            ServerId = serverId;
        }
    }
}
