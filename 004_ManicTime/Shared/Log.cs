using System;

/// <summary>
/// The application log: one line a message on the standard error stream, so that a program's
/// own output stays apart from it, and also in the log file when one is set.
/// </summary>
public static class Log
{
    public static string FilePath { get; set; }

    public static void Info(string format, params object[] args) => Write("INFO", string.Format(format, args));

    public static void Error(string format, params object[] args) => Write("ERROR", string.Format(format, args));

    public static void Error(string source, string message) => Write("ERROR", source + ": " + message);

    public static void Error(string source, Exception exception) => Write("ERROR", source + ": " + exception);

    public static void Error(Exception exception) => Write("ERROR", exception.ToString());

    public static void Fail(string message) => Write("ERROR", message);

    static void Write(string level, string message)
    {
        Console.Error.WriteLine(level + " " + message);
        if (FilePath != null)
            System.IO.File.AppendAllText(FilePath, DateTime.Now.ToString("s") + " " + level + " " + message + Environment.NewLine);
    }
}

public static class ExceptionLogger
{
    public static void Log(Exception exception) => global::Log.Error(exception);
}
