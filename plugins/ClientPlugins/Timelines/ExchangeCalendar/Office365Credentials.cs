/*
 * Holds an Office 365 sign-in result (access token, its UTC expiry, account email, and a
 * serialized token cache with its format tag) and moves it to and from an
 * ExchangeCalendarTimeline's stored options. The values come either from a fresh
 * AuthenticationResult or from saved timeline options. SetTimelineOptions writes them back,
 * storing the expiry as an ISO 8601 string and the cache bytes as ints.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Microsoft.Identity.Client;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        /// <summary>
        /// Leaves every property at its default until one of the Set methods fills it.
        /// </summary>
        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Converting to UTC keeps ValidUntilUtc in UTC whatever offset ExpiresOn carries.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparsable stored expiry becomes the earliest possible value rather than
                // aborting the load.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // The options keep the cache as ints, so each is narrowed back to a byte.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }

        /// <summary>
        /// The reverse of SetGlobalCredentialsFromTimelineOptions: stores these credentials in the
        /// timeline's options.
        /// </summary>
        public void SetTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(ValidUntilUtc);
            // Stores the token cache bytes widened to ints; this assumes SerializedTokenCache is non-null
            // after either sign-in path.
            timeline.SerializedTokenCache = SerializedTokenCache.Select(value => (int) value).ToArray();
            timeline.SerializedTokenCacheFormat = SerializedTokenCacheFormat;
        }

        /// <summary>
        /// Private setters let these values change only through the constructor and the Set
        /// methods.
        /// </summary>
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }
    }
}
