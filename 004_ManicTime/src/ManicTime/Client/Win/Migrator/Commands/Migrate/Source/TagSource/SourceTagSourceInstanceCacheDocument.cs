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
    }
}
