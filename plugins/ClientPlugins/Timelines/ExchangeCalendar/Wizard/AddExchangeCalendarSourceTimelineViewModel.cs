using System;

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
            m_credentials.SetTimelineOptions(timeline);

            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }
    }
}
