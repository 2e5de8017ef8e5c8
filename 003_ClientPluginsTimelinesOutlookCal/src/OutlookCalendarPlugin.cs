using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Resources;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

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
    }
}
