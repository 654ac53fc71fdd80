/*
 * Entry point that wires Ctrl+C to a cancellation token and adds an assembly resolver for
 * resources. It then runs the asynchronous work synchronously and returns its result as the
 * process exit code. The resolver loads a resources library from an x64 folder on demand,
 * unblocking the file first when flagged.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Win.Migrator.Infrastructure;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using Newtonsoft.Json.Linq;
using Shared;
using Shared.Storage.AppSettings;
using Shared.Storage.DocumentDb;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Shared.Storage.Timesheets;

using System;
using System.Diagnostics;
using System.Threading;

internal partial class Program
{
    /// <summary>
    /// Started in the static constructor, so it measures from type initialization, before Main
    /// runs.
    /// </summary>
    private static readonly Stopwatch ApplicationRunningStopwatch;

    /// <summary>
    /// When true, Main prints the exit code and waits for a line of input before returning.
    /// </summary>
    private static bool PauseOnExit;

    static Program()
    {
        ApplicationRunningStopwatch = Stopwatch.StartNew();
    }

    private static int Main(string[] args)
    {
        var cancellationTokenSource = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process from terminating, so the work can observe the token
            // and finish in an orderly way.
            e.Cancel = true;
            cancellationTokenSource.Cancel();
        };

        // Configure resources assemblies loading. Required for localization to work properly.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            try
            {
                // Only names starting with Resources are handled; returning null for all others
                // lets the runtime fail the load as it normally would.
                if (e.Name.StartsWith("Resources"))
                {
                    return LoadResourcesAssembly();
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to resolve assembly '{0}': {1}", e.Name, e.RequestingAssembly?.Location, ex);
            }

            // A failure while loading, such as a missing file, is logged and turned into null, so
            // the handler never throws.
            return null;
        };

        // Result blocks until the task completes; an exception from it surfaces wrapped in an
        // AggregateException.
        var exitCode = RunAsync(args, cancellationTokenSource.Token).Result;

        if (PauseOnExit)
        {
            GlobalServices.ApplicationResumeTime = () => ApplicationRunningStopwatch.Elapsed;
            Console.WriteLine(string.Format("{0}", exitCode));
            Console.ReadLine();
        }

        return exitCode;
    }

    private static Assembly LoadResourcesAssembly()
    {
        // This relative folder is resolved against the current working directory, not the
        // executable's location.
        var assemblyDir = "x64";
        string filename = "Finkit.ManicTime.Resources.Browser.dll";
        var file = new FileInfo(Path.Combine(assemblyDir, filename));
        if (!file.Exists)
        {
            // The message carries the full path; the exception is caught and logged by the resolve
            // handler.
            throw new InvalidOperationException(file.FullName);
        }

        if (FileHelper.IsBlocked(file.FullName))
        {
            FileHelper.Unblock(file.FullName);
        }

        return Assembly.LoadFrom(file.FullName);
    }
}
