/*
 * Wraps a settable list of key and duration pairs; the list starts as null, and callers can modify
 * the same instance it returns.
 */
using System.Collections.Generic;


namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastTimerDurations
    {
        private List<SourceLastDurationKeyValuePair> lastTimerDurationList;

        public List<SourceLastDurationKeyValuePair> LastTimerDurationList
        {
            get => lastTimerDurationList;
            set => lastTimerDurationList = value;
        }
    }
}
