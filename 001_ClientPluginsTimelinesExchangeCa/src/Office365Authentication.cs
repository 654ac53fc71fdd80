/*
 * Obtains Office 365 access tokens through ADAL and stores each result in the shared
 * Office365Credentials. AuthenticateAsync always shows an interactive sign-in that starts from an
 * empty token cache. RefreshTokenSilentlyAsync rebuilds a cache from the stored credentials and
 * tries a silent acquisition. It falls back to interactive sign-in when the refresh fails or
 * access is denied.
 */
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class Office365Authentication
  {
    private readonly Office365Credentials globalCredentials;

    public Office365Authentication(Office365Credentials globalCredentials)
    {
      this.globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync()
    {
      // PromptBehavior.Always makes the sign-in prompt appear even when a cached session exists.
      var promptBehavior = new PlatformParameters(PromptBehavior.Always);

      var authenticationContext = new AuthenticationContext(
        "https://login.example/common",
        new TokenCache());

      var result = await authenticationContext.AcquireTokenAsync(
        "https://resource.example/",
        "00000000-0000-0000-0000-000000000000",
        new Uri("https://redirect.example/"),
        promptBehavior).ConfigureAwait(false);

      globalCredentials.SetGlobalCredentials(authenticationContext, result);
    }

    public async Task RefreshTokenSilentlyAsync()
    {
      try
      {
        // Without a stored authority the user has to sign in first.
        if (globalCredentials.Authority == null)
        {
          await AuthenticateAsync().ConfigureAwait(false);
        }

        // A new cache is seeded from the stored cache on each call, so the silent request can use
        // tokens from earlier sign-ins.
        var tokenCache = new TokenCache(globalCredentials.TokenCache);

        var authenticationContext = new AuthenticationContext(
          globalCredentials.Authority,
          tokenCache);

        var result = await authenticationContext.AcquireTokenSilentAsync(
          "https://resource.example/",
          "00000000-0000-0000-0000-000000000000").ConfigureAwait(false);

        globalCredentials.SetGlobalCredentials(authenticationContext, result);
      }
      catch (AdalException ex)
      {
        if (ex.ErrorCode == "failed_to_refresh_token"
          || ex.ErrorCode == "access_denied")
        {
          // Retry token update with authentication from the browser.
          await AuthenticateAsync().ConfigureAwait(false);
        }
        else
        {
          ExceptionLogger.Log(ex);
          // Other ADAL errors are logged and rethrown, while exceptions of any other type bypass
          // this handler and are not logged here.
          throw;
        }
      }
    }
  }
}
