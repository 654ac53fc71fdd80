/*
 * Wraps a list of keyed durations as one document, so all timer durations are written together.
 */
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastTimerDurations
    {
        public List<LastDurationKeyValuePair> DurationList { get; set; }

        public LastTimerDurations(List<LastDurationKeyValuePair> durationList)
        {
            this.DurationList = durationList;
        }
    }
}
