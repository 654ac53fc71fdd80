/*
 * Wires the migrator's services into Autofac. Most feature databases, startup services and the
 * progress reporter are registered as singletons, so every consumer shares one object. The
 * connection-string factory, timeline provider and service, change-log index, device reader and
 * string protector are created anew on each resolve. The document database is built once from its
 * provider and a shared sequence, then exposed under two service types.
 */
namespace ManicTime.Client.Win.Migrator
{
    using ManicTime.Client.Win.Migrator.Commands.Migrate;
    using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
    using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
    using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
    using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
    using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
    using Autofac;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.DeviceInformation;
    using Shared.Storage;
    using Shared.Storage.AppSettings;
    using Shared.Storage.DatabaseInitialization;
    using Shared.Storage.Databases.Sql.Timelines;
    using Shared.Storage.Sqlite;
    using Shared.Storage.Timelines;
    using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
    using Shared.Storage.DocumentDb;
    using Shared.Storage.QuickBooksSettings;
    using Shared.Storage.Sqlite.DocumentDb;
    using Shared.Storage.Sqlite.Sequences;
    using Shared.Storage.Timesheets;

    /// <summary>
    /// Load runs only when this module is registered on a ContainerBuilder, so none of these
    /// registrations exist until then.
    /// </summary>
    public class MigratorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ApplicationController>().SingleInstance();

            // This delegate registration has no lifetime, so it runs on each resolve and hands
            // back whatever the container yields for GlobalAppSettings.
            builder.Register<IGlobalAppSettingsSnapshot>(c => c.Resolve<GlobalAppSettings>());
            // One SqlDocumentDatabase is created on first resolve from the provider and the
            // singleton SqliteSequence, and that same instance answers requests for both
            // DocumentDatabase and SqlDocumentDatabase; without SingleInstance each consumer would
            // get its own database object.
            builder.Register<SqlDocumentDatabase>(ctx => ctx.Resolve<SqliteDocumentDatabaseProvider>().CreateDatabase(ctx.Resolve<SqliteSequence>())).As<DocumentDatabase>().AsSelf().SingleInstance();

            builder.RegisterType<LastActiveTagDatabase>().SingleInstance();
            builder.RegisterType<SettingsDatabase>().SingleInstance();
            builder.RegisterType<TimesheetDatabase>().SingleInstance();
            builder.RegisterType<QuickBooksSettingsDatabase>().SingleInstance();

            builder.RegisterType<TargetCoreDatabase>().SingleInstance();
            builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
            builder.RegisterType<RecentSearchesDatabase>().SingleInstance();
            builder.RegisterType<TagSourceInstanceDatabase>().SingleInstance();
            builder.RegisterType<StatisticsDatabase>().SingleInstance();

            // No lifetime is given, so Autofac's default applies and each resolve of
            // IStringProtector builds a fresh DpapiStringProtector.
            builder.RegisterType<DpapiStringProtector>().As<IStringProtector>();
            builder.RegisterType<ProgressReport>().SingleInstance();

            builder.RegisterType<MigrateConfigurationStartupService>().SingleInstance();
            builder.RegisterType<StorageConfigurationService>().SingleInstance();
            builder.RegisterType<DatabaseInitializationService>().SingleInstance();
            builder.RegisterType<MigrationStartupService>().SingleInstance();
            builder.RegisterType<TempFileHandler>().SingleInstance();
            builder.RegisterType<SqliteConnectionStringFactory>().As<ISqliteConnectionStringFactory>();
            // Registered only as itself because the SqlDocumentDatabase delegate above resolves it
            // by concrete type.
            builder.RegisterType<SqliteDocumentDatabaseProvider>();
            builder.RegisterType<SqliteSequence>().SingleInstance();
            builder.RegisterType<SqlTimelineDatabaseProvider>().As<ISqlTimelineDatabaseProvider>();
            builder.RegisterType<TimelineService>().As<ITimelineService>();
            builder.RegisterType<ChangeLogEntityKeyIndexDatabase>().As<IChangeLogEntityKeyIndexDatabase>();
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>();
        }
    }
}
