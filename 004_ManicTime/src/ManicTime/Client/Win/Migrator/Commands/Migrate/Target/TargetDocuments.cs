/*
 * Document types written to the target document database, plus small wrappers that register each
 * type's key or id rules in their constructor and save through CreateAsync. Registration happens
 * at construction, so it has already run by the time any save method is called. The plain data
 * classes mirror the source settings and documents they receive.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    /// <summary>A migrated timeline as the client lists it.</summary>
    public class ViewTimeline
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string ClientId { get; set; }
        public int ClientPriority { get; set; }
        public string CustomData { get; set; }
        public bool IsDeleted { get; set; }
        public string FirstTimestamp { get; set; }
        /// <summary>
        /// Core database setup registers this as the unique key for view timelines.
        /// </summary>
        public string LastChangeLogKey { get; set; }
        public string LastTimestamp { get; set; }
        /// <summary>
        /// Records where the timeline came from, such as the source timeline id and source key.
        /// </summary>
        public Dictionary<string, object> MigrationInfo { get; set; }
        /// <summary>
        /// A read-only alias for LastChangeLogKey, so the timeline key and the unique key are
        /// always the same value.
        /// </summary>
        public string TimelineKey => LastChangeLogKey;
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastActiveTagController
    {
        public string ControllerName { get; set; }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagSourceInstance
    {
        /// <summary>
        /// Filled from the stored document's metadata id after a save or load, through the callback
        /// below.
        /// </summary>
        public int TagSourceInstanceId { get; set; }
        public string ServiceProviderId { get; set; }
        public string Name { get; set; }
        public string[] StartingTags { get; set; }
        public bool IsApprovedTagSource { get; set; }
        public string SerializedSettings { get; set; }
        public ServerTagSourceSettings ServerSettings { get; set; }
    }

    public class TagSourceInstanceDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public TagSourceInstanceDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // The metadata callback copies metadata.Id into TagSourceInstanceId with
            // Convert.ToInt32. The id therefore must be a number or numeric text, or Convert
            // throws.
            _documentDatabase.Configure(DocumentConfiguration.Create<TagSourceInstance>()
                .WithId(i => i.TagSourceInstanceId, true)
                .WithMetadata((i, metadata) =>
                {
                    i.TagSourceInstanceId = System.Convert.ToInt32(metadata.Id);
                    return i;
                }));
        }

        /// <summary>
        /// Returns the task from CreateAsync directly, without awaiting it.
        /// </summary>
        public Task<TagSourceInstance> SaveAsync(TagSourceInstance instance, CancellationToken cancellationToken) =>
            _documentDatabase.CreateAsync(instance, cancellationToken);
    }
}

namespace Shared.Storage.Timesheets
{
    public class Timesheet
    {
        public string Name { get; set; }
        public string Filter { get; set; }
        public bool UseTimeFormat { get; set; }
        public string DateRange { get; set; }
        public string[] Timelines { get; set; }
    }

    public class TimesheetDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public TimesheetDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // The unique key is the trimmed, lower-cased name, so " Weekly " and "weekly" both
            // give the key "weekly". A null Name makes the key function throw
            // NullReferenceException.
            _documentDatabase.Configure(DocumentConfiguration.Create<Timesheet>().WithUniqueKey(t => t.Name, name => name.Trim().ToLowerInvariant()));
        }

        public Task<Timesheet> SaveTimesheetAsync(Timesheet timesheet, CancellationToken cancellationToken) =>
            _documentDatabase.CreateAsync(timesheet, cancellationToken);
    }
}

namespace Shared.Storage.QuickBooksSettings
{
    public class QuickBooksSettings
    {
        public string ApplicationServerId { get; set; }
        public string AppId { get; set; }
        public string AppName { get; set; }
        public string CompanyFilePath { get; set; }
        public string CompanyFileGuid { get; set; }
        public string ServiceEmployeeId { get; set; }
        public string ServiceItemId { get; set; }
        public string ShortDescriptionItemId { get; set; }
        public string LongDescriptionItemId { get; set; }
        public string OwnerTypeItemId { get; set; }
        public string UrlItemId { get; set; }
        public string PathItemId { get; set; }
        public string ClassId { get; set; }
    }

    public class QuickBooksSettingsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public QuickBooksSettingsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // Registered without a unique key or id rule.
            _documentDatabase.Configure(DocumentConfiguration.Create<QuickBooksSettings>());
        }

        public Task<QuickBooksSettings> SaveAsync(QuickBooksSettings settings, CancellationToken cancellationToken) =>
            _documentDatabase.CreateAsync(settings, cancellationToken);
    }
}

namespace Finkit.ManicTime.Shared.TimeSheet
{
    /// <summary>Stored as a number; the names of its values are not part of this source.</summary>
    public enum TotalType
    {
    }

    /// <summary>Stored as a number; the names of its values are not part of this source.</summary>
    public enum RoundingOption
    {
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts
{
    public class TagShortcut
    {
        public string[] Tags { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// A single character rather than a string.
        /// </summary>
        public char Key { get; set; }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags
{
    public class PinnedTag
    {
        public string[] Tags { get; set; }
        public string Notes { get; set; }
        public bool IsBillable { get; set; }
        public bool IsApproved { get; set; }
        /// <summary>
        /// An integer position for the pinned tag.
        /// </summary>
        public int PinIndex { get; set; }
    }
}
