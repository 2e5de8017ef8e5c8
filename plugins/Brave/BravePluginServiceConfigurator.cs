/*
 * Registers two Brave document retrievers and one Brave status provider as singletons. With
 * Microsoft.Extensions.DependencyInjection, resolving every IDocumentRetreiver gives them in
 * registration order, so Brave89UrlRetreiver comes before Brave92UrlRetreiver.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave
{
    public class BravePluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, Brave89UrlRetreiver>();
            services.AddSingleton<IDocumentRetreiver, Brave92UrlRetreiver>();
            services.AddSingleton<IApplicationStatusProvider, Brave70ApplicationStatusProvider>();
        }
    }
}
