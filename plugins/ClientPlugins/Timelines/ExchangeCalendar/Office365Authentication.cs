/*
 * Signs a user in to Microsoft Graph through MSAL and passes the resulting token and serialized
 * token cache to an Office365Credentials object. RefreshTokenSilentlyAsync loads the stored cache
 * bytes into _tokenCacheValue, lets OnBeforeAccessToken feed them into MSAL's cache, and requests
 * a token silently for the first cached account. When the caller asks for it, or MSAL reports that
 * user interaction is needed, AuthenticateAsync opens interactive sign-in instead.
 * OnAfterAccessToken copies the cache back into _tokenCacheValue whenever MSAL changes it, so the
 * bytes handed to SetGlobalCredentials reflect the latest cache.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Support for Office365 authentication.
    /// </summary>
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Shared by both sign-in paths and both cache callbacks; null at first, and again after
        /// loading if the credentials hold no cache.
        /// </summary>
        private byte[] _tokenCacheValue;
        private const string MsalV3Format = "MsalV3";

        /// <summary>
        /// Initializes a new instance of the Office365Authentication class.
        /// </summary>
        /// <param name="globalCredentials">Global credentials for the user.</param>
        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        /// <summary>
        /// Authenticates the application.
        /// </summary>
        public async Task AuthenticateAsync()
        {
            var pcaBuilt = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            // Hooked before the interactive call, so the cache MSAL writes during sign-in is
            // already serialized into _tokenCacheValue when SetGlobalCredentials reads it.
            pcaBuilt.UserTokenCache.SetAfterAccess(OnAfterAccessToken);

            var authResult = await pcaBuilt.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authResult, _tokenCacheValue, StringDecoder.Decode(31967));
        }

        /// <summary>
        /// Refreshes the token silently, falling back to interactive authentication when it is required.
        /// </summary>
        /// <param name="shouldAuthenticate">Whether to authenticate interactively right away.</param>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            IPublicClientApplication pca = null;
            try
            {
                // Loaded before the branch, so OnBeforeAccessToken has the stored cache to
                // deserialize on the silent path.
                _tokenCacheValue = _globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }

                // Unlike the interactive builder, no authority is set here, so MSAL's default
                // authority applies.
                pca = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                pca.UserTokenCache.SetBeforeAccess(OnBeforeAccessToken);

                // Accounts come from the cache OnBeforeAccessToken loaded; if it holds none,
                // FirstOrDefault passes a null account to the silent request.
                var accounts = await pca.GetAccountsAsync().ConfigureAwait(false);
                pca.UserTokenCache.SetAfterAccess(OnAfterAccessToken);

                var authResult = await pca.AcquireTokenSilent(
                        AuthenticationConstants.GraphScopes,
                        accounts.FirstOrDefault())
                    .ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(authResult, _tokenCacheValue, StringDecoder.Decode(31012));
            }
            catch (Exception x)
            {
                // Only MSAL's signal that the user must interact leads to interactive sign-in; any
                // other failure, including one from an interactive sign-in the caller requested,
                // is logged and not rethrown, so the returned task completes normally.
                if (x is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(x);
                }
            }
        }

        private void OnBeforeAccessToken(TokenCacheNotificationArgs args)
        {
            if (_tokenCacheValue != null)
            {
                try
                {
                    // Tries the MSAL v3 format first and falls back to ADAL v3; if both fail, the
                    // errors are logged and MSAL continues without the stored data.
                    args.TokenCache.DeserializeMsalV3(_tokenCacheValue);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_tokenCacheValue);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }
            }
        }


        private void OnAfterAccessToken(TokenCacheNotificationArgs args)
        {
            // Serializes only when MSAL reports a change, so accesses that only read the cache
            // keep the previous bytes.
            if (args.HasStateChanged)
            {
                _tokenCacheValue = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
