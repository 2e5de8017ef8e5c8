/*
 * Fetches calendar items and the calendar time zone setting through the data access API, using the
 * access token held in a shared credentials object. Before each request it checks whether the
 * token expires within two minutes. If so, it runs full authentication when no serialized token
 * cache exists, and a silent refresh otherwise. When a timeline is passed, the renewed credentials
 * are written into its options and the timeline is saved, with the returned timestamp copied back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365CalendarService
	{
		private readonly Office365Authentication _authentication;
		private readonly Office365Credentials _globalCredentials;
		private readonly TimelinesMessageClient _timelinesMessageClient;
		private readonly DataAccessApi _dataAccessApi;

		public Office365CalendarService(
			Office365Credentials globalCredentials,
			Office365Authentication authentication,
			TimelinesMessageClient timelinesMessageClient,
			DataAccessApi dataAccessApi)
		{
			_globalCredentials = globalCredentials;
			_authentication = authentication;
			_timelinesMessageClient = timelinesMessageClient;
			_dataAccessApi = dataAccessApi;
		}

		public async Task<CalendarItem[]> GetCalendarItems(
			DateTime from,
			DateTime to,
			ExchangeCalendarTimeline timeline = null)
		{
			await EnsureCredentialsUpToDate(timeline).ConfigureAwait(false);

			return await _dataAccessApi.GetCalendarItems(_globalCredentials.AccessToken, from, to).ConfigureAwait(false);
		}

		public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
		{
			await EnsureCredentialsUpToDate(timeline).ConfigureAwait(false);

			return await _dataAccessApi.GetCalendarTimeZoneSetting(_globalCredentials.AccessToken).ConfigureAwait(false);
		}

		private async Task EnsureCredentialsUpToDate(ExchangeCalendarTimeline timeline)
		{
			// Renewal starts two minutes before expiry, so a token that is still valid but about
			// to lapse is replaced before use; for example, a token valid until 10:01 is renewed
			// when checked at 10:00.
			if (_globalCredentials.ValidUntilUtc < DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(2)))
			{
				if (_globalCredentials.SerializedTokenCache == null)
				{
					await _authentication.AuthenticateAsync().ConfigureAwait(false);
				}
				else
				{
					await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
				}

				if (timeline != null)
				{
					UpdateTimeline(timeline);
				}
			}
		}

		private void UpdateTimeline(ExchangeCalendarTimeline timeline)
		{
			_globalCredentials.SetTimelineOptions(timeline);
			// Blocks until the save completes, then copies the saved timestamp so the in-memory
			// timeline matches the stored one.
			var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
			timeline.Timestamp = savedTimeline.Timestamp;
		}
	}
}
