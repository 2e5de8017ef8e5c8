using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// Source and timeline type use the same string; changing either breaks the match with
    /// timelines already stored under it.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";
}

/// <summary>
/// The plugin context is captured at construction because service registration happens later.
/// </summary>
public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        context = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // The calendar service needs the plugin's content directory at construction, so it is
        // built here as a ready instance rather than resolved by the container; every consumer
        // shares this one object.
        services.AddSingleton(new GoogleCalendarService(context.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
    }

    private readonly PluginContext context;
}
