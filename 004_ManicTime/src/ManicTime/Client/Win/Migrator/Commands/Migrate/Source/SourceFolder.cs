/*
 * Immutable description of one folder read from the source data for migration. It can be built
 * from direct values, from a data record, or from a string id. The data record is read by the
 * column names in Alias. When built from a string id, the key is that same id text and the color
 * is zero. Both shortcut constructors forward to the four-value constructor, so all fields are
 * assigned in one place.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceFolder
    {
        private readonly int folderId;

        private readonly string displayName;

        private readonly int color;

        private readonly string key;

        public int FolderId
        {
            get
            {
                return folderId;
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }
        }

        public int Color
        {
            get
            {
                return color;
            }
        }

        public string Key
        {
            get
            {
                return key;
            }
        }

        public SourceFolder(int folderId, string displayName, int color, string key)
        {
            this.folderId = folderId;
            this.displayName = displayName;
            this.color = color;
            this.key = key;
        }

        public static class Alias
        {
            public const string Id = "Id", Key = "Key", Attributes = "Attributes", Data = "Data", Type = "Type", GroupList = "GroupList",
                Name = "Name", SortOrder = "SortOrder", ParentKey = "ParentKey", ParentName = "ParentName";
        }

        /// <summary>
        /// The Id column goes through Convert.ToInt32, which throws on DBNull. Data and Key are
        /// read with "as string", so DBNull or non-string values become null. A DBNull Attributes
        /// column gives color 0.
        /// </summary>
        public SourceFolder(System.Data.IDataRecord record)
            : this(System.Convert.ToInt32(record[Alias.Id]), record[Alias.Data] as string, record[Alias.Attributes] is System.DBNull ? 0 : System.Convert.ToInt32(record[Alias.Attributes]), record[Alias.Key] as string)
        {
        }

        /// <summary>
        /// created and updated are ignored. The id text must parse as an int: "12" gives FolderId
        /// 12 and Key "12", while a non-numeric id throws FormatException.
        /// </summary>
        public SourceFolder(string folderId, string displayName, System.DateTime? created, System.DateTime? updated)
            : this(System.Convert.ToInt32(folderId), displayName, 0, folderId)
        {
        }
    }
}
