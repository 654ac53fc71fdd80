/*
 * Writes status entries for the migrator to the console as one JSON line each, prefixed with a
 * tilde, so another process can tell them apart from other output. The three nested kinds carry a
 * message or a progress value. A shared lock keeps lines from concurrent writers from
 * interleaving.
 */
using Newtonsoft.Json;
using System;

namespace ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting {
    public class ConsoleEntry {
        private ConsoleEntry() { /* Only inner classes can inherit this class */ }

        public class Info : ConsoleEntry {
            public string Message { get; }
            public Info(string message) {
                this.Message = message;
            }
        }
        public class Error : ConsoleEntry {
            public string Message { get; }
            public Error(string message) {
                this.Message = message;
            }
        }
        public class Progress : ConsoleEntry {
            public int Value { get; }
            public Progress(int value) {
                this.Value = value;
            }
        }
    }

    public static class MigratorConsoleWriter {
        private static readonly object lockObj = new object();
        public static void Write(ConsoleEntry entry) {
            lock(lockObj) {
                // With default serializer settings only the public properties are written, so new
                // Progress(40) prints ~{"Value":40}.
                Console.WriteLine($"~{JsonConvert.SerializeObject(entry)}");
            }
        }
    }
}
