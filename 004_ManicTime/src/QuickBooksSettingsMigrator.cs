/*
 * Copies the QuickBooks export settings read from the source database into a new target settings
 * object, one field at a time. A missing source record gives null rather than an empty settings
 * object, so absence stays distinct from defaults. No value is transformed; each field is assigned
 * unchanged.
 */
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage.QuickBooksSettings;

internal class QuickBooksSettingsMigrator
{
    /// <summary>
    /// Stateless. Each call makes one read through the reader and passes the token on to it.
    /// </summary>
    public static QuickBooksSettings Migrate(SourceDatabaseReader reader, CancellationToken ct)
    {
        var sourceQuickBooksExportSettings = reader.GetQuickBooksExportSettings(ct);

        // Null here means no target settings are produced, so callers must handle a null result.
        if (sourceQuickBooksExportSettings == null)
            return null;

        var settings = new QuickBooksSettings();
        settings.ApplicationServerId = sourceQuickBooksExportSettings.ApplicationServerId;
        settings.AppId = sourceQuickBooksExportSettings.AppId;
        settings.AppName = sourceQuickBooksExportSettings.AppName;
        settings.CompanyFilePath = sourceQuickBooksExportSettings.CompanyFilePath;
        settings.CompanyFileGuid = sourceQuickBooksExportSettings.CompanyFileGuid;
        settings.ServiceEmployeeId = sourceQuickBooksExportSettings.ServiceEmployeeId;
        settings.ServiceItemId = sourceQuickBooksExportSettings.ServiceItemId;
        settings.ShortDescriptionItemId = sourceQuickBooksExportSettings.ShortDescriptionItemId;
        settings.LongDescriptionItemId = sourceQuickBooksExportSettings.LongDescriptionItemId;
        settings.OwnerTypeItemId = sourceQuickBooksExportSettings.OwnerTypeItemId;
        settings.UrlItemId = sourceQuickBooksExportSettings.UrlItemId;
        settings.PathItemId = sourceQuickBooksExportSettings.PathItemId;
        settings.ClassId = sourceQuickBooksExportSettings.ClassId;

        return settings;
    }
}
