using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// Timing scopes of the migrator's steps; written to the application log when the <c>profiler</c>
/// parameter is given.
/// </summary>
public static class TraceScope
{
    public static bool Enabled { get; set; }

    public static IDisposable Begin([CallerMemberName] string name = null, object data = null)
    {
        var stopwatch = Stopwatch.StartNew();
        return new Scope(() =>
        {
            if (Enabled)
                Log.Info("{0}{1}: {2} ms", name, data == null ? "" : " " + data, stopwatch.ElapsedMilliseconds);
        });
    }

    public static void Value(string name, string value)
    {
        if (Enabled)
            Log.Info("{0}: {1}", name, value);
    }

    sealed class Scope : IDisposable
    {
        private Action _end;
        public Scope(Action end) { _end = end; }
        public void Dispose() { _end?.Invoke(); _end = null; }
    }
}

/// <summary>Protects a string for the current user (the string protector that the module registers).</summary>
public interface IStringProtector
{
    string ProtectString(string data);
    string UnprotectString(string data);
    string TryUnprotectString(string data);
}

/// <summary>Thrown when the source holds data that the migration can not move; ends the migration.</summary>
public class ManicTimeMigratorStopMigrateException : Exception
{
    public ManicTimeMigratorStopMigrateException(string message) : base(message)
    {
    }
}
