/*
 * Wraps Office 365 calendar reads so that each public call first checks the shared credentials and
 * renews them if they will not stay valid for a set number of minutes. After that check, each call
 * hands the credentials' access token to the data access API. If a timeline is passed and the
 * credentials were renewed, the new token data is copied into that timeline and saved before the
 * read continues. Items are fetched one calendar at a time, and each calendar is yielded as soon
 * as its items are in.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    readonly Office365Authentication _authentication;
    readonly Office365Credentials _globCredentials;
    readonly TimelinesMessageClient _timelinesMessageClient;
    readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
    {
        await EnsureValidCredentialsAsync(timeline).ConfigureAwait(false);
        var allCalendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);

        var selectedCalendarIds = timeline?.SelectedCalendars;
        // With no timeline, or a timeline with no selected ids, only calendars flagged as default
        // are returned. Otherwise only calendars whose id is in the selection are returned, and
        // ids that match no calendar are dropped.
        var filteredCalendars = selectedCalendarIds.IsNullOrEmpty()
            ? allCalendars.Where(x => x.IsDefault).ToList()
            : allCalendars.Where(x => selectedCalendarIds.Contains(x.Id)).ToList();

        foreach (var calendar in filteredCalendars)
        {
            // Gathers every item of this calendar into an array before yielding, so a caller sees
            // each calendar with its items complete.
            var items = await _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendar.Id, from, to).ToArrayAsync();
            yield return new CalendarWithItems(calendar, items);
        }
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await EnsureValidCredentialsAsync(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var allCalendars = await GetCalendars().ConfigureAwait(false);
        return allCalendars
            .Select(x => new Office365CalendarViewModelItem
            {
                Id = x.Id,
                Name = x.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(String.IsNullOrEmpty(x.Color) ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(x.Color))
            })
            .ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await EnsureValidCredentialsAsync(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    async Task EnsureValidCredentialsAsync(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        var validCredentialsExpireIn = TimeSpan.FromMinutes(AddExchangeCalendarSourceTimelineViewModel.CredentialsMinutesWillBeValidFor);
        // Renews when expiry falls inside the window. For example, with a 10 minute window and a
        // token that expires in 5 minutes, it renews.
        if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(validCredentialsExpireIn))
        {
            // With no token cache, a full authentication runs. Otherwise the token is refreshed
            // silently.
            if (_globCredentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken).ConfigureAwait(false);
            }

            // A timeline is updated only when the credentials were renewed. Without renewal it
            // keeps its stored values.
            if (timeline != null)
            {
                UpdateTimeline(timeline);
            }
        }
    }

    void UpdateTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = _globCredentials.ValidUntilUtc.FormatIso8601();
        // The token cache is copied into the timeline one element at a time as int values.
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache!.Select(x => (int)x).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
        var task = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None);
        // Blocks until the save finishes, then copies the timestamp of the saved timeline back
        // onto the caller's object.
        task.Wait();
        var resultTimeline = task.Result;
        timeline.Timestamp = resultTimeline.Timestamp;
    }
}
