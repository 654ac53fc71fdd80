/*
 * Holds what CommandLineParser.Parse returns: the first argument as the command and the recognized
 * switches keyed by their declared names, with flag switches mapped to an empty string.
 */
using System.Collections.Generic;


namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    public class CommandLineParserResult
    {
        private readonly string command;
        private readonly IReadOnlyDictionary<string, string> parameters;


        public string Command => command;
        public IReadOnlyDictionary<string, string> Parameters => parameters;


        public CommandLineParserResult(string command, IReadOnlyDictionary<string, string> parameters)
        {
            this.command = command;
            this.parameters = parameters;
        }
    }
}
