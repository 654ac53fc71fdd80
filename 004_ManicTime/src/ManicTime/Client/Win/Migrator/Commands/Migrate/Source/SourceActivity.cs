/*
 * Immutable record of one activity read from the source: its id, display name, optional group and
 * group-list ids, start and end times, and a text-data string. All values are set once in a
 * constructor and exposed only through getters. The second constructor builds an activity with no
 * group ids.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceActivity
    {
        private readonly int activityId;

        public int ActivityId
        {
            get { return activityId; }
        }

        private readonly string displayName;
        public string DisplayName
        {
            get { return displayName; }
        }

        /// <summary>
        /// A null value means the activity has no group. The boolean constructor always produces
        /// this case.
        /// </summary>
        private readonly int? groupId;

        public int? GroupId
        {
            get { return groupId; }
        }
        private readonly int? groupListId;

        public int? GroupListId
        {
            get { return groupListId; }
        }

        /// <summary>
        /// The start and end times are kept as DateTimeOffset, so each keeps its own UTC offset.
        /// </summary>
        private readonly DateTimeOffset startTime;

        public DateTimeOffset StartTime
        {
            get { return startTime; }
        }
        private readonly DateTimeOffset endTime;

        public DateTimeOffset EndTime
        {
            get { return endTime; }
        }

        private readonly string textData;

        public string TextData
        {
            get { return textData; }
        }

        public SourceActivity(int activityId, string displayName, int? groupId, int? groupListId, DateTimeOffset startTime, DateTimeOffset endTime, string textData)
        {
            this.activityId = activityId;
            this.displayName = displayName;
            this.groupId = groupId;
            this.groupListId = groupListId;
            this.startTime = startTime;
            this.endTime = endTime;
            this.textData = textData;
        }

        /// <summary>
        /// Delegates to the main constructor with groupId and groupListId both set to null.
        /// </summary>
        public SourceActivity(int activityId, string displayName, bool hasGroup, bool hasGroupList, DateTimeOffset startTime, DateTimeOffset endTime, string textData)
            : this(activityId, displayName, null, null, startTime, endTime, textData)
        {
        }
    }
}
