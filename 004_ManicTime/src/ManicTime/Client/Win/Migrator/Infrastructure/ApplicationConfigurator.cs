/*
 * Collects assemblies and ready-made instances, then builds one Autofac container and wraps it in
 * a service locator. Instances are registered under their listed service types, the container is
 * exposed as IContainer, the SQLite provider is registered by type, and modules from each
 * collected assembly are added. Configure can run only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Ioc;
using Shared.Storage.Sqlite;

namespace ManicTime.Client.Win.Migrator.Infrastructure {
	public class ApplicationConfigurator {
		private readonly List<Assembly> _assemblies = new List<Assembly>();
		/// <summary>
		/// Keyed by instance, so repeated WithInstance calls with one object merge its service
		/// types into a single registration.
		/// </summary>
		private readonly Dictionary<object, List<Type>> _instances = new Dictionary<object, List<Type>>();
		private bool _configured;

		public ApplicationConfigurator WithAssembly(Assembly assembly) {
			if (_assemblies.Contains(assembly)) {
				throw new InvalidOperationException("Assembly is already registered: " + assembly);
			}
			_assemblies.Add(assembly);
			return this;
		}

		public ApplicationConfigurator WithInstance(object instance) {
			return WithInstance(instance, instance.GetType());
		}

		public ApplicationConfigurator WithInstance<TService>(object instance) {
			return WithInstance(instance, typeof(TService));
		}

		public ApplicationConfigurator WithInstance(object instance, params Type[] serviceTypes) {
			if (instance == null) {
				throw new ArgumentNullException(nameof(instance));
			}
			List<Type> types;
			if (!_instances.TryGetValue(instance, out types)) {
				types = new List<Type>();
				_instances.Add(instance, types);
			}
			types.AddRange(serviceTypes);
			return this;
		}

		public IServiceLocator Configure() {
			if (_configured) {
				throw new InvalidOperationException("Already configured");
			}

			// The IContainer registration captures this variable, which is assigned only after
			// Build, so resolving IContainer gives the built container.
			IContainer container = null;
			var builder = new ContainerBuilder();
			_instances.Each(e => builder.RegisterInstance(e.Key).As(e.Value.ToArray()));
			builder.Register(c => container).As<IContainer>();
			builder.RegisterType<SqliteDatabaseProvider>().As<ISqliteDatabaseProvider>().AsSelf();
			ConfigureAssemblies(builder);
			container = builder.Build();
			_configured = true;
			return new AutofacServiceLocator(container);
		}

		private void ConfigureAssemblies(ContainerBuilder builder) {
			foreach (var assembly in _assemblies) {
				builder.RegisterAssemblyModules(assembly);
			}
		}
	}
}
