/*
 * Mutable pair of a string key and a TimeSpan, used as the element type of the list in
 * SourceLastTimerDurations; neither member is validated.
 */
using System;


namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastDurationKeyValuePair
    {
        private string key;
        private TimeSpan value;

        public string Key
        {
            get => key;
            set => key = value;
        }

        public TimeSpan Value
        {
            get => value;
            set => this.value = value;
        }
    }
}
