/*
 * Reads a user's Google calendars and their events through the Google Calendar API with read-only
 * access. Each public call first authorizes with OAuth for the given timeline key, caching tokens
 * in a file store under keyPath. It then builds a short-lived CalendarService that is disposed
 * when the call ends. Event queries load the account's color definitions on first use and keep
 * them in CalendarColors for later queries. Calendar list entries become unchecked list items with
 * a WPF brush made from each calendar's background color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {

        private readonly string _clientSecret;
        private readonly string _clientId;
        /// <summary>
        /// Created with fullPath set to true, so keyPath is used as given rather than under the
        /// user's application data folder.
        /// </summary>
        private readonly FileDataStore _fileDataStore;

        public IDictionary<string, Google.Apis.Calendar.v3.Data.ColorDefinition> CalendarColors { get; set; }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = GoogleApiKeyWin.Key;
            _clientId = GoogleApiKeyWin.Id;
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// timelineKey is the user key in the data store, so each timeline keeps its own stored
        /// token. Only an ArgumentException is rewrapped; any other failure propagates unchanged.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey,
            CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets()
                {
                    ClientId = this._clientId,
                    ClientSecret = this._clientSecret,
                };
                string[] scopes = { CalendarService.Scope.CalendarReadonly };
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets,
                    scopes,
                    timelineKey,
                    cancellationToken,
                    _fileDataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                throw new Exception("Could not authorize. Check your access token.");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(
            string timelineKey,
            DateTime from,
            DateTime to,
            string[] calendarIds)
        {

            // Colors are fetched only while the property is null, so the first event query pays
            // for an extra authorization and request.
            if (this.CalendarColors == null)
            {
                await this.InitializeCalendarColorsAsync(timelineKey);
            }

            // The using declaration disposes the service when the method returns, after the
            // awaited result is complete.
            using var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

            return await GoogleApiService.GetCalendarEventsAsync(
                calendarService,
                from,
                to,
                calendarIds,
                CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

            var calendarList = await GoogleApiService.GetCalendarListAsync(calendarService);

            return calendarList.Items
                .Select(this.ToGoogleCalendarListItem)
                .ToArray();
        }

        private async Task InitializeCalendarColorsAsync(string timelineKey)
        {
            using var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

            this.CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }

        private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
        {
            // No cancellation token reaches here, so the authorization started by these helpers
            // cannot be cancelled by their callers.
            var credential = await this.GetCredentialsAsync(timelineKey, CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTime/2023 GoogleCalendarClientPlugin",
            });
        }

        /// <summary>
        /// IsChecked is false, so every listed calendar starts unselected.
        /// </summary>
        private GoogleCalendarListItem ToGoogleCalendarListItem(Google.Apis.Calendar.v3.Data.CalendarListEntry item)
            => new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = item.Summary,
                Id = item.Id,
                Description = item.Description,
                BackgroundColor = new System.Windows.Media.SolidColorBrush(
                    ToColor(ColorHelper.ToArgb(item.BackgroundColor))),
            };

        /// <summary>
        /// Splits a packed ARGB int into channels. For example, 0xFF336699 gives A=255, R=51, G=102
        /// and B=153.
        /// </summary>
        private System.Windows.Media.Color ToColor(int color)
        {
            var c = System.Drawing.Color.FromArgb(color);
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
    }
}
