/*
 * Collects the id mappings a migration builds: source server ids to target server id strings and
 * source timeline ids to target ViewTimeline objects, plus an optional primary source server. Both
 * dictionaries start empty and are filled in place.
 */
using System.Collections.Generic;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
	public class MigrationInfo
	{
		public Dictionary<int, string> SourceServerIdToTargetServerIdMap { get; }
		public int? PrimarySourceServerId { get; private set; }
		public Dictionary<int, ViewTimeline> SourceTimelineIdToTargetTimelineMap { get; }

		public MigrationInfo()
		{
			SourceTimelineIdToTargetTimelineMap = new Dictionary<int, ViewTimeline>();
			SourceServerIdToTargetServerIdMap = new Dictionary<int, string>();
		}

		public void SetPrimaryServer(int? primarySourceServerId)
		{
			PrimarySourceServerId = primarySourceServerId;
		}
	}
}
