using System;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        ///     True once the connection test succeeded; the timeline is then saved with this page's
        ///     values and the signed-in credentials.
        /// </summary>
        private bool IsValid()
        {
            if (!IsAuthSuccess)
                return false;

            var timeline = State.EditedTimeline == null
                ? (ExchangeCalendarTimeline)m_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, Title)
                : (ExchangeCalendarTimeline)State.EditedTimeline;

            timeline.DisplayName = Title;
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
            timeline.AccessToken = m_credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(m_credentials.ValidUntilUtc);
            timeline.SerializedTokenCache = m_credentials.SerializedTokenCache.Select(value => (int)value).ToArray();
            timeline.SerializedTokenCacheFormat = m_credentials.SerializedTokenCacheFormat;

            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }
    }
}
