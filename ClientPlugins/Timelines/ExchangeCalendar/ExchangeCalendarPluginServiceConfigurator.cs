/*
 * Registers the Exchange calendar plugin's services and handles Microsoft sign-in for its Graph
 * calendar access. Office365Authentication gets tokens through MSAL, first reloading the saved
 * token cache from Office365Credentials and trying a silent refresh, then falling back to
 * interactive sign-in. Each success hands the token result and the re-serialized cache back to
 * Office365Credentials. ExchangeCalendarTimeline stores its settings, including the token cache,
 * as named entries in the timeline's Properties map.
 */
using System;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using ManicTime;
using ManicTime.Office365Calendar;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Only the view model is transient; the other services are singletons, so one
        // Office365Authentication and its held token cache serve the whole application.
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();

        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365CalendarService>();

        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
    }
}

public class ExchangeCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
{
    public const string FullTypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    /// <summary>
    /// Each property reads and writes the Properties map under its own name; reading a name that
    /// was never set goes through GetPropertyValueOrDefault.
    /// </summary>
    public int Color
    {
        get => GetPropertyValueOrDefault<int>(nameof(Color));
        set => Properties[nameof(Color)] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
        set => Properties[nameof(AccessToken)] = value;
    }

    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
        set => Properties[nameof(SerializedTokenCache)] = value;
    }

    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
        set => Properties[nameof(ValidUntilUtc)] = value;
    }

    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
        set => Properties[nameof(SerializedTokenCacheFormat)] = value;
    }

    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
        set => Properties[nameof(ExchangeCalendarId)] = value;
    }

    public string[] SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
        set => Properties[nameof(SelectedCalendars)] = value;
    }

    public ExchangeCalendarTimeline(
        Finkit.ManicTime.Plugins.Timelines.TimelineType timelineType, 
        string typeName,
        string genericTypeName,
        Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";
    /// <summary>
    /// The same scope list is requested on both the interactive and the silent path.
    /// </summary>
    public static string[] GraphScopes = new[] { "Calendars.Read", "Calendars.Read.Shared", "Place.Read.All", "User.Read" };
}

public class Office365Authentication
{
    private readonly Office365Credentials _globalCredentials;
    /// <summary>
    /// Serialized MSAL cache shared by the cache callbacks. RefreshTokenSilentlyAsync loads it from
    /// the credentials, and AfterCacheAccess replaces it whenever MSAL changes the cache.
    /// </summary>
    private byte[] _userCache;
    private const string CacheFormat = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        // No before-access hook is attached here, so interactive sign-in starts from an empty
        // cache. _userCache only changes if AfterCacheAccess sees a changed state; otherwise the
        // previously loaded bytes, or null, are saved.
        var clientApp = PublicClientApplicationBuilder
            .Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();
        clientApp.UserTokenCache.SetAfterAccess(AfterCacheAccess);
        var result = await clientApp.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
        
        _globalCredentials.SetGlobalCredentials(result, _userCache, "Established");
    }

    private void BeforeAccessCache(TokenCacheNotificationArgs args)
    {
        if (_userCache != null)
        {
            try
            {
                // MsalV3 is tried first. If it throws, the bytes are tried as ADAL v3. If both
                // fail, each error is logged and MSAL continues with an empty cache, which later
                // leads to interactive sign-in.
                args.TokenCache.DeserializeMsalV3(_userCache, false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                try
                {
                    args.TokenCache.DeserializeAdalV3(_userCache);
                }
                catch (Exception e2)
                {
                    ApplicationLog.WriteError(e2);
                }
            }
        }
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            _userCache = _globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // This client is built without WithAuthority, unlike the interactive one, so it uses
            // the builder's default authority.
            var clientApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            clientApp.UserTokenCache.SetBeforeAccess(BeforeAccessCache);
            var accounts = await clientApp.GetAccountsAsync().ConfigureAwait(false);
            
            // The after-access hook is attached before the silent call so a refreshed token is
            // written back into _userCache before SetGlobalCredentials saves it.
            clientApp.UserTokenCache.SetAfterAccess(AfterCacheAccess);
            // With an empty or unreadable cache, FirstOrDefault gives null. MSAL then raises
            // MsalUiRequiredException, which the catch turns into interactive sign-in.
            var silentResult = await clientApp.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();
            _globalCredentials.SetGlobalCredentials(silentResult, _userCache, "Silent refresh");
        }
        catch (Exception ex)
        {
            // Only MsalUiRequiredException falls through to interactive sign-in; any other failure
            // is logged and passed on to the caller, so no stale credentials are used or saved.
            if (ex is not MsalUiRequiredException)
            {
                ApplicationLog.WriteError(ex);
                throw;
            }
            else
            {
                // This call sits outside the try, so a failed or cancelled interactive sign-in
                // propagates to the caller.
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private void AfterCacheAccess(TokenCacheNotificationArgs args)
    {
        // Re-serializing only on change keeps the loaded bytes as they are. Any change is written
        // as MsalV3, even when the cache was read as ADAL v3.
        if (args.HasStateChanged)
        {
            _userCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
