/*
 * Registers Google Calendar as both a timeline type and a source type with the host's registries,
 * keyed by one shared name. The constructor receives the day-view loader, activity fetcher and
 * add-timeline view-model factory, and hands them to the source registry. The configurator places
 * those services, plus an importer and a calendar service built from the plugin's content
 * directory, in the service collection.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// Both constants hold the same string, so one key links each timeline to its source's fetcher,
    /// loader and wizard.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is a delegate, so it is translated when read rather than once at
        // registration.
        var timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each call builds a new timeline with its name translated at that moment, while its
        // default display name comes from the timeline type's delegate.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType,
            TimelineTypeName,
            translator.GetTranslation(NameTranslationKey),
            timeline => timeline.TimelineType.GetDefaultDisplayName.Invoke()));
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), priority: 6)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        // These registrations are all keyed by SourceTypeName and must match the source type
        // registered above.
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
    }
}

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        context = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built eagerly with the content directory, so one instance is shared by every consumer.
        services.AddSingleton(new GoogleCalendarService(context.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each add-timeline wizard gets a fresh view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }

    private readonly PluginContext context;
}
