/*
 * Holds the client id, redirect URI and four Graph scopes that both MSAL builders and token
 * requests in the authentication code use.
 */
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
  public const string ClientId = "YOUR_CLIENT_ID";

  public const string ReplyUri = "http://localhost";

  public static string[] GraphScopes = new string[4]
  {
    StringDecoder.Decode(31874),
    StringDecoder.Decode(32624),
    StringDecoder.Decode(32579),
    StringDecoder.Decode(32745)
  };

}
