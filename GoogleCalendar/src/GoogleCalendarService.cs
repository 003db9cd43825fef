/*
 * Talks to the Google Calendar v3 REST API with plain HttpClient calls and uses Google's auth
 * library only to get an access token for each timeline key. Each public call first gets that
 * token through GetCredentialsAsync, whose store is the Tokens folder. GetItems walks every page
 * of a list request and returns the raw JSON items. GetCalendarEvents maps the chosen calendars
 * and their events into the plain result classes at the end of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Reads an account's calendars and events through the Calendar v3 REST API. Each timeline key has
/// its own sign-in, whose token is kept under the plug-in's content folder.
/// </summary>
public class GoogleCalendarService
{
    /// <summary>Environment variable that points the service at another Calendar API address.</summary>
    public const string BaseAddressSetting = "GOOGLE_CALENDAR_API_BASE_ADDRESS";

    /// <summary>
    /// The read-only scope lets the sign-in read calendars and events but change nothing.
    /// </summary>
    private static readonly string[] Scopes = ["https://www.googleapis.com/auth/calendar.readonly"];
    private static readonly ClientSecrets Secrets = new() { ClientId = "000000000000.apps.googleusercontent.com", ClientSecret = "YOUR_CLIENT_SECRET" };

    private readonly string _tokenDir;
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable(BaseAddressSetting) ?? "https://www.googleapis.com/calendar/v3/"),
    };

    public GoogleCalendarService(string contentDir)
    {
        // FileDataStore is created with true, so this combined path is used as the full folder
        // path.
        _tokenDir = Path.Combine(contentDir, "Tokens");
    }

    /// <summary>Google's installed-app sign-in; a token stored for the key is used while it is valid.</summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken token) =>
        GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, timelineKey, token, new FileDataStore(_tokenDir, true));

    /// <summary>
    /// Only ids are mapped; IsChecked stays false for the caller to set.
    /// </summary>
    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey) =>
        (await GetItems(await GetAccessToken(timelineKey), "users/me/calendarList"))
        .Select(calendar => new GoogleCalendarListItem { Id = calendar.GetProperty("id").GetString() })
        .ToArray();

    /// <summary>The asked calendars with their events in the range, recurring events expanded.</summary>
    public async Task<GoogleCalendarWithEvents[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        // One access token serves the calendar list and every events request below.
        var accessToken = await GetAccessToken(timelineKey);
        var result = new List<GoogleCalendarWithEvents>();
        // Calendars come in the order of Google's list, not of calendarIds; an id that is not in
        // the list is dropped without error.
        foreach (var calendar in (await GetItems(accessToken, "users/me/calendarList")).Where(c => calendarIds.Contains(c.GetProperty("id").GetString())))
        {
            var id = calendar.GetProperty("id").GetString();
            // singleEvents=true asks Google to expand recurring events into their instances;
            // timeMin and timeMax bound the window and are escaped as in the calendar path.
            var events = await GetItems(accessToken,
                $"calendars/{Uri.EscapeDataString(id)}/events?singleEvents=true&timeMin={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&timeMax={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}");
            // The calendar must have "summary", or GetProperty throws KeyNotFoundException; a
            // calendar without backgroundColor gets Color 0.
            result.Add(new GoogleCalendarWithEvents
            {
                Id = id,
                Title = calendar.GetProperty("summary").GetString(),
                Color = calendar.TryGetProperty("backgroundColor", out var color) ? ColorHelper.ToArgb(color.GetString()) : 0,
                CalendarEvents = events.Select(e => new GoogleCalendarEvent
                {
                    Id = e.GetProperty("id").GetString(),
                    Summary = e.TryGetProperty("summary", out var summary) ? summary.GetString() : null,
                    Location = e.TryGetProperty("location", out var location) ? location.GetString() : null,
                    Description = e.TryGetProperty("description", out var description) ? description.GetString() : null,
                    IsAllDay = e.GetProperty("start").TryGetProperty("date", out _),
                    StartTime = ReadTime(e.GetProperty("start")),
                    EndTime = ReadTime(e.GetProperty("end")),
                }).ToArray(),
            });
        }

        return result.ToArray();
    }

    // A timed event's start or end ({"dateTime": ...}) in local time; an all-day one's ({"date": ...}) at local midnight.
    private static DateTimeOffset ReadTime(JsonElement time) =>
        time.TryGetProperty("dateTime", out var dateTime)
            ? DateTimeOffset.Parse(dateTime.GetString()).ToLocalTime()
            : new DateTimeOffset(DateTime.Parse(time.GetProperty("date").GetString()));

    /// <summary>
    /// Every call runs the authorization again, which reads the stored token;
    /// GetAccessTokenForRequestAsync returns it, refreshing it first when it has expired.
    /// </summary>
    private async Task<string> GetAccessToken(string timelineKey) =>
        await (await GetCredentialsAsync(timelineKey, CancellationToken.None)).GetAccessTokenForRequestAsync();

    /// <summary>The items of every page of a list request.</summary>
    private async Task<List<JsonElement>> GetItems(string accessToken, string path)
    {
        var items = new List<JsonElement>();
        // A null pageToken marks the first request, which goes out with the path unchanged.
        string pageToken = null;
        do
        {
            // A page token is added with "&" when the path already has a query and with "?"
            // otherwise: the events path gets "&pageToken=…", and the calendar list gets
            // "?pageToken=…".
            using var request = new HttpRequestMessage(HttpMethod.Get, pageToken == null ? path : $"{path}{(path.Contains('?') ? '&' : '?')}pageToken={Uri.EscapeDataString(pageToken)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _httpClient.SendAsync(request);
            // Any non-success status throws HttpRequestException, and the pages already read are
            // discarded.
            response.EnsureSuccessStatusCode();
            // The JsonDocument is not disposed, so the JsonElements kept in items stay readable
            // after the loop.
            var page = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            // A page without "items" adds nothing, but paging still goes on by its token.
            if (page.TryGetProperty("items", out var pageItems))
                items.AddRange(pageItems.EnumerateArray());
            // The loop stops at the first page with no nextPageToken.
            pageToken = page.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        }
        while (pageToken != null);

        return items;
    }
}

public class GoogleCalendarListItem
{
    public string Id { get; set; }
    public bool IsChecked { get; set; }
}

public class GoogleCalendarWithEvents
{
    public string Id { get; set; }
    public string Title { get; set; }
    /// <summary>
    /// The result of ColorHelper.ToArgb, or 0 when the calendar has no background colour.
    /// </summary>
    public int Color { get; set; }
    public GoogleCalendarEvent[] CalendarEvents { get; set; }
}

public class GoogleCalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// True when the event's start holds a "date" rather than a "dateTime".
    /// </summary>
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
