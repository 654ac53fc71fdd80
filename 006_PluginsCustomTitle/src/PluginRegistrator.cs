/*
 * Wires the plugin into the host at construction. It builds one jump-list retriever and a title
 * retriever that shares it, and registers the title retriever as the IDocumentRetreiver service.
 * It then moves an older title settings file from under the data path to the retriever's settings
 * path, or creates a file there that holds the default format. A settings subscription and an
 * immediate call keep recent-document collection in step with a boolean setting. Dispose ends that
 * subscription and unloads the title retriever. File errors are logged and never thrown.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        readonly CustomTitleRetreiver _titleRetreiver;
        readonly JumpListRecentFileRetriever jumpListRetreiver;
        readonly IDisposable _config;

        public PluginRegistrator(GlobalAppSettings appSettings, IServiceRegistry serviceRegistry, PluginContext pluginContext)
        {
            IGlobalAppSettingsSnapshot appSettingsSnapshot = appSettings;

            this.jumpListRetreiver = new JumpListRecentFileRetriever();

            var titleRetreiver = new CustomTitleRetreiver(
                PluginHelpers.PluginsUserSettingsFilesPath(pluginContext),
                PluginHelpers.SharedTemplatePath(pluginContext),
                jumpListRetreiver);
            this._titleRetreiver = titleRetreiver;
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(titleRetreiver);

            MoveSettingsFile(Path.Combine(appSettingsSnapshot.DataPath, StringResources.GetString(7174)), _titleRetreiver.SettingsFilePath);
            // If a file was moved in, nothing is written here; otherwise the default format is
            // written.
            CreateSettingsFile(_titleRetreiver.SettingsFilePath);

            _config = appSettings.SafeSubscribe(LoadCollectRecentDocuments);
            // Applies the current value now, as well as on every later change from the
            // subscription.
            LoadCollectRecentDocuments(appSettingsSnapshot);
        }

        void LoadCollectRecentDocuments(IGlobalAppSettingsSnapshot appSettings)
        {
            var collectRecentDocuments = appSettings.Get<bool?>(StringResources.GetString(7214));
            // A missing setting gives null, which counts as false, so collection stays off.
            jumpListRetreiver.SetIsEnabled(collectRecentDocuments.GetValueOrDefault());
        }

        /// <summary>
        /// Cases: a missing old file does nothing. An old file holding only the default format is
        /// deleted. A customized new file is kept and the old file is left where it is. A default
        /// new file is replaced by the old one. A missing new file gets its directory first.
        /// </summary>
        void MoveSettingsFile(string oldFilePath, string newFilePath)
        {
            try
            {
                if (!File.Exists(oldFilePath))
                    return;

                if (File.ReadAllText(oldFilePath) == CustomTitleRetreiver.DefaultTitleFormat)
                {
                    File.Delete(oldFilePath);
                    return;
                }

                if (File.Exists(newFilePath))
                {
                    if (File.ReadAllText(newFilePath) != CustomTitleRetreiver.DefaultTitleFormat)
                        return;
                    File.Delete(newFilePath);
                }
                else
                    EnsureDirectory(newFilePath);

                File.Move(oldFilePath, newFilePath);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(e);
            }
        }

        void CreateSettingsFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    return;

                EnsureDirectory(filePath);
                File.WriteAllText(filePath, CustomTitleRetreiver.DefaultTitleFormat);
                Log.Info(StringResources.GetString(7256), filePath);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(e);
            }
        }

        static void EnsureDirectory(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // A null directory is skipped, and an existing directory is left unchanged.
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Ends the subscription first, so that no setting change reaches the jump-list retriever
        /// while the title retriever is being unloaded.
        /// </summary>
        public void Dispose()
        {
            _config?.Dispose();
            PluginHelpers.UnloadPlugin(_titleRetreiver);
        }
    }
}
