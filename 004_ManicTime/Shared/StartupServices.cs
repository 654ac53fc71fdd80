using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.StartupServices
{
    /// <summary>Success is the default value, so a service that returns default succeeded.</summary>
    public enum StartupServiceStartResult
    {
        Success = 0,
        Failed
    }

    /// <summary>A step of the program's start, stopped again when the program ends.</summary>
    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }

    public interface IStartupServiceRegistry
    {
        IStartupServiceRegistry Add<T>() where T : IStartupService;

        IReadOnlyList<Type> ServiceTypes { get; }
    }

    /// <summary>The startup services in the order in which they start.</summary>
    public class StartupServiceRegistry : IStartupServiceRegistry
    {
        readonly List<Type> _serviceTypes = new List<Type>();

        public IReadOnlyList<Type> ServiceTypes => _serviceTypes;

        public IStartupServiceRegistry Add<T>() where T : IStartupService
        {
            _serviceTypes.Add(typeof(T));
            return this;
        }
    }

    /// <summary>
    /// Starts the registered services one after another, each built only when its turn comes (so it
    /// can use what the services before it registered); the first failure ends the start. Stopping
    /// stops the started services in reverse order.
    /// </summary>
    public class StartupServiceController
    {
        readonly IStartupServiceRegistry _registry;
        readonly Func<Type, object> _resolve;
        readonly List<IStartupService> _started = new List<IStartupService>();

        public StartupServiceController(IStartupServiceRegistry registry, Func<Type, object> resolve)
        {
            _registry = registry;
            _resolve = resolve;
        }

        public async Task<StartupServiceStartResult> StartAllAsync(CancellationToken cancellationToken)
        {
            foreach (var type in _registry.ServiceTypes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var service = (IStartupService)_resolve(type);
                _started.Add(service);
                if (await service.StartAsync(cancellationToken).ConfigureAwait(false) != StartupServiceStartResult.Success)
                    return StartupServiceStartResult.Failed;
            }
            return StartupServiceStartResult.Success;
        }

        public async Task StopAllAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(timeout);
                for (var i = _started.Count - 1; i >= 0; i--)
                    await _started[i].StopAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            _started.Clear();
        }
    }
}
