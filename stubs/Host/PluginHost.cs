// Stand-in for the host program: its plug-in loader. It finds the plug-in assembly's service
// configurators, builds one container with the host services, creates every [Plugin] class and
// exposes what they registered.
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders;

    public class PluginHost : IDisposable
    {
        private readonly ServiceProvider _services;
        private readonly List<object> _plugins = new();

        public PluginHost(Assembly pluginAssembly, string contentDir, GlobalAppSettings settings)
        {
            var assemblyDir = Path.GetDirectoryName(pluginAssembly.Location);
            Context = new PluginContext(assemblyDir, contentDir, assemblyDir);

            var services = new ServiceCollection();
            foreach (var type in LoadableTypes(pluginAssembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var takesContext = type.GetConstructor([typeof(PluginContext)]) != null;
                var configurator = (IServiceConfigurator)(takesContext ? Activator.CreateInstance(type, Context) : Activator.CreateInstance(type));
                configurator.ConfigureServices(services);
            }

            services.AddSingleton(Context);
            services.AddSingleton(settings);
            services.AddSingleton<ITimelineTypeRegistry>(Registry);
            services.AddSingleton<ISourceTypeRegistry>(Registry);
            services.AddSingleton<ITimelineFactory>(Registry);
            services.AddSingleton<ITimelineEntityFactory>(Registry);
            services.AddSingleton<ITranslator>(Translation.Current);
            services.AddSingleton<TimelinesMessageClient>();
            services.AddSingleton<IPE>();
            services.AddLogging();
            _services = services.BuildServiceProvider();

            foreach (var type in LoadableTypes(pluginAssembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                _plugins.Add(CreatePlugin(type));

            DocumentRetreivers = _services.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? int.MaxValue)
                .ToList();
            StatusProviders = _services.GetServices<IApplicationStatusProvider>().ToList();
        }

        public PluginContext Context { get; }

        /// <summary>Timeline types, their factories, source types, loaders, fetchers and wizards, per type name.</summary>
        public PluginRegistry Registry { get; } = new();
        public IReadOnlyList<object> Plugins => _plugins;

        /// <summary>The document retrievers in the order the host asks them.</summary>
        public IReadOnlyList<IDocumentRetreiver> DocumentRetreivers { get; }
        public IReadOnlyList<IApplicationStatusProvider> StatusProviders { get; }

        /// <summary>The assembly's types; without the WPF runtime the views cannot load and are left out.</summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>A plug-in's constructor takes services, and Func&lt;T&gt; for a service it creates later.</summary>
        private object CreatePlugin(Type type)
        {
            var constructor = type.GetConstructors().Single();
            var arguments = constructor.GetParameters().Select(p =>
                p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? MakeFactory(p.ParameterType.GetGenericArguments()[0])
                    : _services.GetRequiredService(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }

        private Delegate MakeFactory(Type serviceType) =>
            (Delegate)typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance)
                .MakeGenericMethod(serviceType).Invoke(this, null);

        private Func<T> Factory<T>() => () => _services.GetRequiredService<T>();

        public void Dispose()
        {
            foreach (var plugin in _plugins.OfType<IDisposable>())
                plugin.Dispose();
            _services.Dispose();
        }
    }
}
