/*
 * Holds the expiry, access token, account email and serialized token cache used to sign Exchange
 * requests. It can be filled by the full constructor, from an MSAL authentication result, or from
 * settings stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    ///     Holds all data required to sign requests to Exchange server.
    /// </summary>
    public class Office365Credentials {
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        /// <summary>
        /// Leaves every property at its default (null strings and array, default DateTimeOffset)
        /// until one of the Set methods fills it.
        /// </summary>
        public Office365Credentials()
        {
        }

        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        ///     Sets credentials from auth result
        /// </summary>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ToUniversalTime keeps the same instant but moves it to offset zero, so 10:00+02:00
            // is stored as 08:00+00:00.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            Email = authResult.Account.Username;
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        ///     Sets global credentials directly from global settings. Use from within the calendar itself.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Only a FormatException is caught; an unparseable string falls back to MinValue,
                // which is earlier than any real expiry.
                this.ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                this.ValidUntilUtc = DateTimeOffset.MinValue;
            }
            this.AccessToken = timeline.AccessToken;
            // Each stored element is cast to byte one by one, producing a new array.
            this.SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
