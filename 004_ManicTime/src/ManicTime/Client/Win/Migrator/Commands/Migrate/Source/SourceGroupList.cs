namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceGroupList
    {
        private readonly int groupListId;

        private readonly bool deleteWhenNotUsed;

        private readonly int? color;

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
    }
}
