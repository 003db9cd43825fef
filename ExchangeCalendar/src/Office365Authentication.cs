/*
 * Gets access tokens through MSAL and passes each result, with the serialized token cache, to the
 * shared credentials object. A refresh first copies the stored cache bytes into _tokenCache. The
 * silent path loads those bytes into MSAL through a before-access callback. Both paths capture
 * cache changes through an after-access callback. If the silent attempt needs user interaction, it
 * switches to an interactive sign-in; other failures are only logged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365Authentication
	{
		private readonly Office365Credentials _globalCredentials;
		/// <summary>
		/// Holds the latest serialized cache, which is what SetGlobalCredentials receives.
		/// </summary>
		private byte[] _tokenCache;
		private const string tokenCacheFormat = "MsalV3";

		public Office365Authentication(Office365Credentials globalCredentials)
		{
			this._globalCredentials = globalCredentials;
		}

		public async Task AuthenticateAsync(CancellationToken cancellationToken)
		{
			IPublicClientApplication application = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();
			// Registered before the interactive call so any cache change made during it reaches
			// _tokenCache before the cache is stored.
			application.UserTokenCache.SetAfterAccess(this.OnTokenCacheCompleted);
			AuthenticationResult authenticationResult = await application.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
			this._globalCredentials.SetGlobalCredentials(authenticationResult, this._tokenCache, tokenCacheFormat);
		}

		public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
		{
			this._tokenCache = this._globalCredentials.SerializedTokenCache;
			if (shouldAuthenticate)
			{
				await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			}
			else
			{
				try
				{
					IPublicClientApplication application = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();
					application.UserTokenCache.SetBeforeAccess(this.OnTokenCacheBeforeAccess);
					var accounts = await application.GetAccountsAsync().ConfigureAwait(false);
					// Registered only after the account lookup, so the silent acquisition's cache
					// changes are the ones captured.
					application.UserTokenCache.SetAfterAccess(this.OnTokenCacheCompleted);
					// With an empty cache there is no account here, so MSAL throws
					// MsalUiRequiredException and the catch falls back to interactive sign-in.
					AuthenticationResult authenticationResult = await application.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();
					this._globalCredentials.SetGlobalCredentials(authenticationResult, this._tokenCache, tokenCacheFormat);
				}
				catch (Exception ex)
				{
					// Other failures leave the stored credentials unchanged.
					if (!(ex is MsalUiRequiredException))
					{
						ApplicationLog.WriteError(ex);
					}
					else
					{
						await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
					}
				}
			}
		}

		private void OnTokenCacheBeforeAccess(TokenCacheNotificationArgs args)
		{
			if (this._tokenCache != null)
			{
				try
				{
					// If the bytes fail as MSAL v3, the ADAL v3 format is tried next.
					args.TokenCache.DeserializeMsalV3(this._tokenCache);
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					try
					{
						args.TokenCache.DeserializeAdalV3(this._tokenCache);
					}
					catch (Exception ex2)
					{
						ApplicationLog.WriteError(ex2);
					}
				}
			}
		}

		private void OnTokenCacheCompleted(TokenCacheNotificationArgs args)
		{
			// Unchanged accesses keep the existing bytes.
			if (args.HasStateChanged)
			{
				this._tokenCache = args.TokenCache.SerializeMsalV3();
			}
		}
	}
}
