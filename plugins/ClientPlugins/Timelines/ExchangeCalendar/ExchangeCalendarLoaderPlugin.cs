/*
 * Registers the Exchange calendar timeline type and source type with the host when the plugin is
 * built. It also wires the host's factories, activity fetcher, day view loader and add-timeline
 * view model to those names. The constructor first builds the timeline type, then registers it,
 * and the timeline factory reuses that same instance. ExchangeCalendarPluginServiceConfigurator
 * adds the services the constructor and the importer receive through dependency injection.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Office365Calendar;
using ManicTime;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The source type and the timeline type share one name.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
	public const string SourceTypeName = "ManicTime/ExchangeCalendar";

	public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}

[Plugin]
public class ExchangeCalendarPlugin
{
	/// <summary>
	/// This translation key names the timeline type and the source type, and it also gives each new
	/// timeline its starting display name.
	/// </summary>
	private const string NameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

	public ExchangeCalendarPlugin(
		ITranslator translator,
		ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext,
		ExchangeCalendarDayViewLoader loader,
		Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
		ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
	)
	{
		// Allowing several instances lets a user add more than one calendar timeline.
		var timelineType = new TimelineType(
				pluginContext.Spec,
				ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
				() => translator.GetTranslation(NameKey))
				.WithAllowMultipleInstances(true);
		timelineTypeRegistry.RegisterTimeline(timelineType);

		// Each call makes a new timeline bound to the timelineType registered above. Its display
		// name callback reads the type's default name, so it follows the current translation.
		timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType,
			ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
			translator.GetTranslation(NameKey),
			timeline => timeline.TimelineType.GetDefaultDisplayName.Invoke()));

		// Entities of this timeline are created as SingleGroupActivity, which fits the importer
		// putting all activities in one group.
		timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
		// The source type's icon is read from ExchangeCalendar.png in the plugin's root folder,
		// and its description comes from the ChangeCalendarMessage translation.
		sourceTypeRegistry.RegisterSourceType(
			new SourceType(
				ExchangeCalendarLoaderPluginConstants.SourceTypeName,
				() => translator.GetTranslation(NameKey),
				priority: 7)
			.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
			.WithIcon32Path(pluginContext.RootPluginFolder.GetItem<ISpecFile>("ExchangeCalendar.png").Path)
			.WithGetDescription(() => translator.GetTranslation("ChangeCalendarMessage"))
		);
		// The fetcher, the day view loader and the view model factory are all keyed by
		// SourceTypeName, so they must stay registered under the same constant.
		sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
		sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
	}
}

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		// The view model is transient, so each resolution gets a new instance, while the services
		// below are singletons shared by every calendar timeline.
		services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
		services.AddSingleton<ExchangeCalendarDayViewLoader>();
		services.AddSingleton<ExchangeCalendarActivityFetcher>();
		services.AddSingleton<DataAccessApi>();
		services.AddSingleton<Office365CalendarService>();
		services.AddSingleton<Office365Authentication>();
		// A single Office365Credentials instance is shared, and the importer sets its global
		// credentials from whichever timeline is being imported.
		services.AddSingleton<Office365Credentials>();
	}
}
