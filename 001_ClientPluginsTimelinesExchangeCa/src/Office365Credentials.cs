/*
 * Holds an Office 365 access token, its expiry, the user's email, the authority and the serialized
 * token cache. These are filled either from an authentication result or from values saved on a
 * timeline. The getters are internal and the setters private, so the values change only through
 * the constructor and the two Set methods.
 */
using System;
using System.Linq;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email,
                                    string authority,
                                    byte[] serializedTokenCache)
        {
            ValidUntil = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            Authority = authority;
            TokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        internal DateTimeOffset ValidUntil { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal string Authority { get; private set; }

        internal byte[] TokenCache { get; private set; }

        public void SetGlobalCredentials(AuthenticationContext authContext, AuthenticationResult authResult)
        {
            ValidUntil = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Authority = authResult.Authority;
            Email = authResult.UserInfo.DisplayableId;
            TokenCache = authContext.TokenCache.Serialize();
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Unparseable text leaves ValidUntil at MinValue, so the next expiry check treats
                // the token as expired and renews it.
                ValidUntil = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntil = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            Authority = timeline.Authority;
            // The timeline keeps the cache as ints, one per byte, and casting back restores values
            // from 0 to 255 unchanged; for example, 200 stays 200.
            TokenCache = timeline.SerializedTokenCache.Select(x => (byte)x)
                .ToArray();
        }
    }
}
