/*
 * Immutable list of group ids from the source data, with an optional color and a delete flag. It
 * can be built directly, from a data record, or from an id, name and total flag. The data record's
 * key column holds the ids. Both shortcut constructors set the delete flag to false, and the last
 * one also leaves the color null.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceGroupList
    {
        private readonly int groupListId;

        private readonly bool deleteWhenNotUsed;

        private readonly int? color;

        /// <summary>
        /// Ids keep the order they have in the key string. The array is stored and returned by
        /// reference.
        /// </summary>
        private readonly int[] groupIds;

        public int GroupListId
        {
            get
            {
                return groupListId;
            }
        }

        public bool DeleteWhenNotUsed
        {
            get
            {
                return deleteWhenNotUsed;
            }
        }

        public int? Color
        {
            get
            {
                return color;
            }
        }

        public int[] GroupIds
        {
            get
            {
                return groupIds;
            }
        }

        public SourceGroupList(int groupListId, bool deleteWhenNotUsed, int? color, int[] groupIds)
        {
            this.groupListId = groupListId;
            this.deleteWhenNotUsed = deleteWhenNotUsed;
            this.color = color;
            this.groupIds = groupIds;
        }

        /// <summary>
        /// Column names read by the record constructor. The key column is cast straight to string,
        /// so DBNull there throws InvalidCastException. Each comma-separated part must parse as an
        /// int: "3,7,9" gives {3,7,9}, while an empty key or "3,,7" throws FormatException. A
        /// DBNull Attributes column gives a null color, not 0.
        /// </summary>
        public static class Alias
        {
            public const string Id = "Id", Key = "GroupListKey", Attributes = "Attributes", ClassConfig = "ClassConfig";
        }

        /// <summary>A group list's key is the ids of its groups, in order, separated by commas.</summary>
        public SourceGroupList(System.Data.IDataRecord record)
            : this(System.Convert.ToInt32(record[Alias.Id]), false, record[Alias.Attributes] is System.DBNull ? (int?)null : System.Convert.ToInt32(record[Alias.Attributes]),
                System.Array.ConvertAll(((string)record[Alias.Key]).Split(','), int.Parse))
        {
        }

        /// <summary>
        /// name and useTotal are not stored.
        /// </summary>
        public SourceGroupList(int groupListId, string name, bool useTotal, int[] groupIds)
            : this(groupListId, false, null, groupIds)
        {
        }
    }
}
