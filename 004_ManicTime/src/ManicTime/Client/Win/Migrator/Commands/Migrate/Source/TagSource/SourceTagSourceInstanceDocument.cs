/*
 * Tag-source instance settings loaded from a database row and a JSON document. The row constructor
 * applies the JSON first and then overwrites document id, service provider id, approval flag and
 * server id with the row values, so the row wins on those four. displayOrder is not stored. Id and
 * DocumentId read and write the same field. The parameterless constructor leaves every value at
 * its default.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
    public class SourceTagSourceInstanceDocument
    {
        private string serviceProviderId;

        private string name;

        private string[] startingTags;

        private bool isApprovedTagSource;

        private string serializedSettings;

        private int documentId;

        public string ServiceProviderId
        {
            get
            {
                return serviceProviderId;
            }
            set
            {
                serviceProviderId = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string[] StartingTags
        {
            get
            {
                return startingTags;
            }
            set
            {
                startingTags = value;
            }
        }

        public bool IsApprovedTagSource
        {
            get
            {
                return isApprovedTagSource;
            }
            set
            {
                isApprovedTagSource = value;
            }
        }

        public string SerializedSettings
        {
            get
            {
                return serializedSettings;
            }
            set
            {
                serializedSettings = value;
            }
        }

        public int DocumentId
        {
            get
            {
                return documentId;
            }
            set
            {
                documentId = value;
            }
        }

        public SourceTagSourceInstanceDocument()
        {
        }

        public SourceTagSourceInstanceDocument(int documentId, int serverId, int isApproved, string serviceProviderId, int displayOrder, string document)
        {
            // A null document is read as an empty JSON object, so only the row values that follow
            // get set.
            Newtonsoft.Json.JsonConvert.PopulateObject(document ?? "{}", this);
            this.documentId = documentId;
            this.serviceProviderId = serviceProviderId;
            // Any non-zero value counts as approved, so 1 and 2 both give true.
            isApprovedTagSource = isApproved != 0;
            // A zero server id means no server: 0 gives null, while 5 gives 5. Any ServerId that
            // came from the JSON is replaced here.
            ServerId = serverId == 0 ? (int?)null : serverId;
        }

        /// <summary>
        /// Second name for DocumentId, backed by the same field.
        /// </summary>
        public int Id
        {
            get => documentId;
            set => documentId = value;
        }

        /// <summary>The source server whose tags the tag source brings, if any.</summary>
        public int? ServerId { get; set; }
    }
}
