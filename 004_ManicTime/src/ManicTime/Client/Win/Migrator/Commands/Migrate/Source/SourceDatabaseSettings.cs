/*
 * Holds the settings of a source database. The id, instance name and default-instance flag are
 * fixed when the object is constructed. UserName, IsPersonal and DatabaseVersion can be set
 * afterwards.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceDatabaseSettings 
    {
        private readonly string databaseId;

        public string DatabaseId
        {
            get { return databaseId; }
        }

        private readonly string instanceName;

        public string InstanceName
        {
            get { return instanceName; }
        }

        /// <summary>
        /// Nullable, so an unset value stays null and is kept apart from false.
        /// </summary>
        private readonly bool? isDefaultInstanceName;

        public bool? IsDefaultInstanceName
        {
            get { return isDefaultInstanceName; }
        }

        public SourceDatabaseSettings(string databaseId, string instanceName, bool? isDefaultInstanceName)
        {
            this.databaseId = databaseId;
            this.instanceName = instanceName;
            this.isDefaultInstanceName = isDefaultInstanceName;
        }

        public string UserName { get; set; }

        public bool? IsPersonal { get; set; }

        /// <summary>
        /// An int, so it reads as 0 until it is assigned.
        /// </summary>
        public int DatabaseVersion { get; set; }
    }
}
