namespace ClientPlugins.Timelines.OutlookCalendar
{
    using ClientPlugins.Timelines.OutlookCalendar.Wizard;
    using ManicTime;
    using Microsoft.Extensions.DependencyInjection;

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Both services are singletons, so one loader and one fetcher serve every timeline; each
        /// wizard gets a fresh view model.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
