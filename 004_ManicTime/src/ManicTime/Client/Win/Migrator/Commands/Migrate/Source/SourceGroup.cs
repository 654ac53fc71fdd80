/*
 * Immutable description of one group from the source data: display name, color, optional 16 and 32
 * icons, an optional folder link, text data, a key and two flags. It can be built directly, from a
 * data record read by the Alias column names, or from string fields. Both shortcut constructors
 * leave the icons and folder null and both flags false. WithoutFolder returns a copy whose only
 * change is a cleared folder link, leaving the original untouched. The file also declares
 * MergeOption, a byte-backed enum; one constructor takes it as a parameter but does not store it.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceGroup
    {
        private readonly int groupId;

        private readonly string displayName;

        private readonly int color;

        /// <summary>
        /// Both icon arrays are stored and returned by reference, so changing their contents is
        /// seen by every holder of the instance and by copies made through WithoutFolder.
        /// </summary>
        private readonly byte[] icon16;

        private readonly byte[] icon32;

        /// <summary>
        /// Null means the group sits in no folder. Both shortcut constructors set it to null.
        /// </summary>
        private readonly int? folderId;

        private readonly string textData;

        private readonly string key;

        private readonly bool deleteWhenNotUsed;

        private readonly bool skipColor;

        public int GroupId
        {
            get
            {
                return groupId;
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

        public byte[] Icon16
        {
            get
            {
                return icon16;
            }
        }

        public byte[] Icon32
        {
            get
            {
                return icon32;
            }
        }

        public int? FolderId
        {
            get
            {
                return folderId;
            }
        }

        public string TextData
        {
            get
            {
                return textData;
            }
        }

        public string Key
        {
            get
            {
                return key;
            }
        }

        public bool DeleteWhenNotUsed
        {
            get
            {
                return deleteWhenNotUsed;
            }
        }

        public bool SkipColor
        {
            get
            {
                return skipColor;
            }
        }

        public SourceGroup(int groupId, string displayName, int color, byte[] icon16, byte[] icon32, int? folderId, string textData, string key, bool deleteWhenNotUsed, bool skipColor)
        {
            this.groupId = groupId;
            this.displayName = displayName;
            this.color = color;
            this.icon16 = icon16;
            this.icon32 = icon32;
            this.folderId = folderId;
            this.textData = textData;
            this.key = key;
            this.deleteWhenNotUsed = deleteWhenNotUsed;
            this.skipColor = skipColor;
        }

        /// <summary>
        /// Builds a new instance that reuses every other field, including the same icon arrays,
        /// with FolderId set to null.
        /// </summary>
        public SourceGroup WithoutFolder()
        {
            return new SourceGroup(groupId, displayName, color, icon16, icon32, null, textData, key, deleteWhenNotUsed, skipColor);
        }

        public static class Alias
        {
            public const string Id = "Id", Key = "GroupKey", Attributes = "Attributes", ClassConfig = "ClassConfig", Plugin = "Plugin",
                GroupList = "GroupList", ParentKey = "ParentKey";
        }

        /// <summary>
        /// The display name comes from the ClassConfig column and the text data from the Plugin
        /// column, both read with "as string", so DBNull gives null. A DBNull Attributes column
        /// gives color 0. The Id column must convert to an int.
        /// </summary>
        public SourceGroup(System.Data.IDataRecord record)
            : this(System.Convert.ToInt32(record[Alias.Id]), record[Alias.ClassConfig] as string, record[Alias.Attributes] is System.DBNull ? 0 : System.Convert.ToInt32(record[Alias.Attributes]), null, null,
                null, record[Alias.Plugin] as string, record[Alias.Key] as string, false, false)
        {
        }

        /// <summary>
        /// type, classification, created, mergeOption and rfidNumber are not stored. name becomes
        /// the Key and description becomes TextData. A null color counts as "0", "255" gives Color
        /// 255, and non-numeric text throws FormatException.
        /// </summary>
        public SourceGroup(string groupId, string type, string classification, string name, string displayName, System.DateTime? created,
            string description, string color, MergeOption mergeOption, string rfidNumber)
            : this(System.Convert.ToInt32(groupId), displayName, System.Convert.ToInt32(color ?? "0"), null, null, null, description, name, false, false)
        {
        }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>How a group merges with a group of the same name (stored as a byte).</summary>
    public enum MergeOption : byte
    {
    }
}
