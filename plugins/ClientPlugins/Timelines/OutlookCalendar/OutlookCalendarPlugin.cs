/*
 * Registers an Outlook calendar timeline type and a matching source type with the client's
 * registries, all inside the plugin's constructor. The injected translator, registries, loader,
 * fetcher and view-model factory are wired up once, keyed by the shared type name. Display names
 * are resolved through the translator when the stored delegates run, not at registration.
 */
using System;
using System.Collections.Concurrent;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// The source and timeline types share one type name, so both resolve to the same
        /// registered identifier.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
        
        /// <summary>
        /// This is a resource key for the display name, not the name itself.
        /// </summary>
        private const string TimelineDefaultName = "ManicTime.Plugin.OutlookCalendar.Name";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Allowing multiple instances lets more than one timeline of this type exist at once.
            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    () => translator.GetTranslation(TimelineDefaultName))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each factory call builds a new timeline around the single timelineType captured
            // here; the translated name is read at creation time, while the delegate reads the
            // type's default name whenever it is invoked.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType,
                TimelineTypeName,
                translator.GetTranslation(TimelineDefaultName),
                timeline => timeline.TimelineType.GetDefaultDisplayName.Invoke()));
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation(TimelineDefaultName), priority: 5));
            // The fetcher, loader and wizard factory below are all keyed by SourceTypeName,
            // registered after the source type itself.
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            // A Func is registered rather than an instance, so each call yields a new view model,
            // matching its transient registration in the configurator.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        }
    }
}
