/*
 * Starts one TestHost and checks what the loader registered from the plugin folders. That covers
 * five document retrievers grouped by call order, a single status provider and the
 * CustomTitlePlugin. For each of the three calendar timeline types it also checks the registry
 * entries.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Plugins.Acrobat;
using Plugins.BluebeamRevu;
using Plugins.Brave;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public class LoaderTests
{
    [Fact]
    public void Loader_RegistersEachFolderRetrieversInCallOrderAndStatusProvider()
    {
        using var test = new TestHost();

        // Retrievers that share a call order (the two Brave ones; Revu and Acrobat) may come in either order.
        var order = test.Host.DocumentRetreivers.Select(r => r.GetType()).ToArray();
        Assert.Equal(5, order.Length);
        // The slices are sorted by name because retrievers with the same call order have no fixed
        // order among themselves.
        Assert.Equal([typeof(Brave89UrlRetreiver), typeof(Brave92UrlRetreiver)], order[..2].OrderBy(t => t.Name));
        Assert.Equal([typeof(AcrobatRetreiver), typeof(BluebeamRevuRetriever)], order[2..4].OrderBy(t => t.Name));
        Assert.Equal(typeof(CustomTitleRetreiver), order[4]);
        Assert.IsType<Brave70ApplicationStatusProvider>(Assert.Single(test.Host.StatusProviders));
        Assert.Contains(test.Host.Plugins, p => p is CustomTitlePlugin);

        string[] calendars = [ExchangeCalendarLoaderPluginConstants.TimelineTypeName, GoogleCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName];
        var registry = test.Host.Registry;
        Assert.All(calendars, type =>
        {
            Assert.True(registry.TimelineTypes[type].AllowMultipleInstances);
            // Each timeline factory builds a timeline whose TypeName equals its registry key.
            Assert.Equal(type, registry.TimelineFactories[type]().TypeName);
            Assert.IsType<SingleGroupActivity>(registry.EntityFactories[type]());
            Assert.NotNull(registry.SourceTypes[type]);
            Assert.NotNull(registry.ActivityFetchers[type]);
            Assert.NotNull(registry.DayViewLoaders[type]);
            Assert.NotNull(registry.AddTimelineViewModelFactories[type]());
        });
        // The icon path has to point to a file that really exists on disk.
        Assert.True(File.Exists(registry.SourceTypes[ExchangeCalendarLoaderPluginConstants.TimelineTypeName].Icon32Path));
    }
}
