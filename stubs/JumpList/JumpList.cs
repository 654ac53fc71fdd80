/*
 * Stand-in for the JumpList package (Windows jump-list reader), which is not served. It reads a
 * plain text file instead of the binary format: one recent file a line, as
 * "<last modified, ISO 8601>\t<path>"; blank lines are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using JumpList.Automatic;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string file)
        {
            var entries = new List<DestListEntry>();
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Split(new[] { '\t' }, 2);
                if (parts.Length < 2)
                    continue;
                entries.Add(new DestListEntry(parts[1], DateTimeOffset.Parse(parts[0], CultureInfo.InvariantCulture)));
            }
            return new AutomaticDestination(file, entries);
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, List<DestListEntry> entries)
        {
            SourceFile = sourceFile;
            DestListEntries = entries;
        }

        public string SourceFile { get; }
        public List<DestListEntry> DestListEntries { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }
        public DateTimeOffset LastModified { get; }
    }
}
