namespace ClientPlugins.Timelines.OutlookCalendar
{
    using ManicTime;
    using Microsoft.Extensions.DependencyInjection;

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Both services are singletons, so one loader and one fetcher serve every timeline.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            _ = services.AddSingleton<OutlookCalendarDayViewLoader>();
            _ = services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
