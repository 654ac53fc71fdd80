/*
 * Cached tag list for one tag-source instance, filled from a JSON document. The parameterless
 * constructor leaves every value at its default. Set attaches the tag-source uuid afterwards and
 * returns the same instance so the call can be chained.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
    public class SourceTagSourceInstanceCacheDocument
    {
        private SourceTagSourceItem[] tags;

        private string timestamp;

        private int tagSourceInstanceId;

        public SourceTagSourceItem[] Tags
        {
            get
            {
                return tags;
            }
            set
            {
                tags = value;
            }
        }

        public string Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                timestamp = value;
            }
        }

        public int TagSourceInstanceId
        {
            get
            {
                return tagSourceInstanceId;
            }
            set
            {
                tagSourceInstanceId = value;
            }
        }

        public SourceTagSourceInstanceCacheDocument()
        {
        }

        public SourceTagSourceInstanceCacheDocument(int id, int tagSourceInstanceId, string timestamp, string document)
        {
            // A null document is read as an empty JSON object, which leaves Tags null. The id
            // argument is not stored.
            Newtonsoft.Json.JsonConvert.PopulateObject(document ?? "{}", this);
            // These two assignments run after the JSON is applied, so the row values replace any
            // matching JSON fields.
            this.tagSourceInstanceId = tagSourceInstanceId;
            this.timestamp = timestamp;
        }

        public System.Guid TagSourceUuid { get; private set; }

        /// <summary>The tag source of the cache, read from the document table's row.</summary>
        public SourceTagSourceInstanceCacheDocument Set(System.Guid tagSourceUuid)
        {
            TagSourceUuid = tagSourceUuid;
            return this;
        }
    }
}
