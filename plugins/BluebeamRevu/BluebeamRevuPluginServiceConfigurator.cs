using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu;

/// <summary>
/// Configures services for the BluebeamRevuPlugin.
/// </summary>
public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// Configures the services for the BluebeamRevuPlugin.
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
    }
}
