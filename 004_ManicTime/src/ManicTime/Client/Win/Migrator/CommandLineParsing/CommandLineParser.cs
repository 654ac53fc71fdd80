/*
 * Splits an argument array into a leading command and a dictionary of recognized switches keyed by
 * their declared names, so the key's casing does not depend on how the switch was typed. Arguments
 * after the first are scanned left to right. Unknown ones are skipped, and a switch that expects a
 * value takes the next argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    public class CommandLineParser
    {
        public static CommandLineParserResult Parse(string[] args, params CommandLineParameter[] commandLineParameters)
        {
            // An empty array returns null rather than a result, so callers must check for null.
            if (args.Length < 1)
                return null;


            string command = args[0];

            var nameToIndexMapping = new Dictionary<string, string>();

            var index = 1;

            while (true)
            {
                if (index >= args.Length)
                    break;


                var currentArg = args[index];

                var commandLineParameter = commandLineParameters.FirstOrDefault(c => c.Name.Equals(currentArg, StringComparison.OrdinalIgnoreCase));

                if (commandLineParameter != null)
                {
                    string parameterValue = null;

                    if (commandLineParameter.HasValue)
                    {
                        // The value argument is consumed here, and the increment at the end of the
                        // loop then moves past it, so "data-dir profiler" stores profiler as the
                        // value of data-dir instead of treating it as a flag.
                        ++index;

                        if (args.Length > index)
                        {
                            parameterValue = args[index];
                        }
                    }
                    else
                    {
                        parameterValue = string.Empty;
                    }


                    // A value switch given as the last argument has no value and is dropped; if a
                    // switch is repeated, the first occurrence wins.
                    if (parameterValue != null && !nameToIndexMapping.ContainsKey(commandLineParameter.Name))
                    {
                        nameToIndexMapping.Add(commandLineParameter.Name, parameterValue);
                    }
                }

                ++index;
            }


            return new CommandLineParserResult(command, nameToIndexMapping);
        }
    }
}
