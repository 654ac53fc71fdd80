/*
 * Parses the command line and applies its options to logging, tracing and app settings. It then
 * builds the service container and runs the application controller. Any exception escaping the
 * controller is logged, printed and turned into exit code 1.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator;
using ManicTime.Client.Win.Migrator.CommandLineParsing;
using ManicTime.Client.Win.Migrator.Infrastructure;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Finkit.ManicTime.Shared.Ioc;

internal partial class Program
{
    private static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken)
    {
        var commandLine = CommandLineParser.Parse(args, CommandLineParameters.All);
        // A null parse result prints the usage line and exits with code 1 before anything is
        // configured.
        if (commandLine == null)
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Error("No command given. Usage: migrate data-dir <dir> [password <pw>] [source-database-file <file>] [logs-dir <dir>] [temp-dir <dir>] [profiler]"));
            return 1;
        }

        // The profiler flag only needs to be present; it has no value.
        TraceScope.Enabled = commandLine.Parameters.ContainsKey(CommandLineParameters.Profiler.Name);
        // The helper returns null for an absent parameter, and each check below relies on that.
        string Parameter(CommandLineParameter parameter) => commandLine.Parameters.TryGetValue(parameter.Name, out var value) ? value : null;

        // CreateDirectory makes the logs directory if it is missing and returns it, so the log
        // file path is always inside an existing directory.
        if (Parameter(CommandLineParameters.LogsDir) != null)
            Log.FilePath = System.IO.Path.Combine(System.IO.Directory.CreateDirectory(Parameter(CommandLineParameters.LogsDir)).FullName, "migrator.log");

        // Without a data-dir option, the current directory is used.
        var appSettings = new GlobalAppSettings(Parameter(CommandLineParameters.DataDir) ?? Environment.CurrentDirectory);
        // Only options given on the command line override settings; absent ones leave the
        // defaults.
        foreach (var (key, parameter) in new[] { (GlobalAppSettingKey.DatabaseFileName, CommandLineParameters.SourceDatabaseFile),
                     (GlobalAppSettingKey.DatabasePassword, CommandLineParameters.Password), (GlobalAppSettingKey.WorkDirectory, CommandLineParameters.TempDir) })
            if (Parameter(parameter) != null)
                appSettings.Set(key.Key, Parameter(parameter));

        var registry = new StartupServiceRegistry();
        // The locator is declared before it is assigned because the resolver lambda captures it.
        // The lambda runs only after Configure has assigned it.
        IServiceLocator locator = null;
        locator = new ApplicationConfigurator()
            .WithAssembly(typeof(Program).Assembly)
            .WithInstance(appSettings)
            .WithInstance(commandLine)
            .WithInstance<IStartupServiceRegistry>(registry)
            .WithInstance(new StartupServiceController(registry, type => locator.Resolve(type)))
            .Configure();

        try
        {
            return await locator.Resolve<ApplicationController>().RunAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error("ManicTime migrator", e);
            MigratorConsoleWriter.Write(new ConsoleEntry.Error(e.Message));
            return 1;
        }
    }
}
