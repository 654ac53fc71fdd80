/*
 * Holds one named duration, a string key paired with a TimeSpan, used as an entry in the
 * timer-duration list.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastDurationKeyValuePair
    {
        public string Key { get; set; }

        public TimeSpan Value { get; set; }

        public LastDurationKeyValuePair(string key, TimeSpan value)
        {
            this.Key = key;
            this.Value = value;
        }
    }
}
