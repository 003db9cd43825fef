/*
 * Holds the Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache with its format name. These values can come from the constructor, from a Microsoft
 * Identity Client authentication result, or from the string and sequence options stored on an
 * ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    public Office365Credentials(
        DateTimeOffset validUntilUtc,
        string accessToken,
        string email,
        byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    public Office365Credentials()
    {
    }

    internal DateTimeOffset ValidUntilUtc { get; private set; }
    internal string AccessToken { get; private set; }
    internal string Email { get; private set; }
    internal byte[] SerializedTokenCache { get; private set; }
    /// <summary>
    /// The four-argument constructor leaves this null, and only the two setter methods assign it.
    /// </summary>
    internal string SerializedTokenCacheFormat { get; private set; }

    public void SetGlobalCredentials(
        AuthenticationResult authResult,
        byte[] serializedTokenCache,
        string serializedTokenCacheFormat)
    {
        // ExpiresOn is converted to UTC so the stored expiry has a zero offset whatever offset the
        // result carried.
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
            // A date that cannot be parsed becomes the earliest possible value, so the expiry
            // falls before any real time instead of throwing.
            ValidUntilUtc = DateTimeOffset.MinValue;
        }

        AccessToken = timeline.AccessToken;
        // Each element is narrowed to a byte by an explicit cast, and Email is not assigned here,
        // so it keeps its earlier value.
        SerializedTokenCache = timeline.SerializedTokenCache
            .Select(byte (x) => (byte) x)
            .ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
