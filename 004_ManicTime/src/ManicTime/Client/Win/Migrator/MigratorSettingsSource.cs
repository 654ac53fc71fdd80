/*
 * Keeps the migrator's settings in memory and lets them be replaced through
 * IDynamicSettingsSourceUpdater; UpdateAsync applies the new settings at once and returns a task
 * that is already complete.
 */
namespace ManicTime.Client.Win.Migrator
{
    using System.Threading;
    using System.Threading.Tasks;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.AppSettings;

    public class MigratorSettingsSource : MemorySettingsSource, IDynamicSettingsSourceUpdater
    {
        public MigratorSettingsSource(DynamicSettings settings)
            : base(settings)
        {
        }

        public Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken)
        {
            this.Update(settings);
            return Task.FromResult(false);
        }
    }
}
