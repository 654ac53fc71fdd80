/*
 * Describes one switch the parser can recognize: its name, matched without regard to case, and
 * whether the next argument is read as its value.
 */
namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    public class CommandLineParameter
    {
        private readonly string name;
        private readonly bool hasValue;

        public string Name => name;
        public bool HasValue => hasValue;

        public CommandLineParameter(string name, bool hasValue)
        {
            this.name = name;
            this.hasValue = hasValue;
        }
    }
}
