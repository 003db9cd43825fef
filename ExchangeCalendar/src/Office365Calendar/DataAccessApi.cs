/*
 * Sends bearer-authenticated GET requests to Microsoft Graph for the calendar list, one calendar's
 * events and the mailbox time zone. Every call goes through Get, which reads the body as text,
 * deserializes it on success and otherwise turns the Graph error body into an exception.
 * GetCalendarItemsForCalendar follows each page's nextLink until none is left and yields events
 * lazily, so its requests run while the caller enumerates. One HttpClient per instance serves all
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;
using Office365Exceptions;

namespace ManicTime.Office365Calendar;

/// <summary>Reads the signed-in user's calendars through the Microsoft Graph REST API.</summary>
public class DataAccessApi
{
    /// <summary>Environment variable that points the plug-in at another Graph address.</summary>
    public const string BaseAddressSetting = "MICROSOFT_GRAPH_BASE_ADDRESS";

    /// <summary>The Graph error code of a mailbox that is not licensed for the service.</summary>
    private const string NotLicensedErrorCode = "MailboxNotEnabledForRESTAPI";

    /// <summary>
    /// Web defaults match property names case-insensitively, so JSON "value", "code" and "message"
    /// fill Value, Code and Message.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The base address is read once, when the instance is made. Its trailing slash makes relative
    /// paths append to it: "me/calendars" resolves under v1.0/, while an override without a closing
    /// slash would lose its last segment.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable(BaseAddressSetting) ?? "https://graph.microsoft.com/v1.0/"),
    };

    public async Task<Office365CalendarData[]> GetCalendars(string token) =>
        (await Get<GraphPage<Office365CalendarData>>(token, "me/calendars").ConfigureAwait(false)).Value;

    /// <summary>The events of a calendar in the range, recurring ones expanded, page by page.</summary>
    public async IAsyncEnumerable<Office365CalendarEvent> GetCalendarItemsForCalendar(string token, string calendarId, DateTime from, DateTime to)
    {
        // from and to take their offset from the DateTime's Kind and are written in round-trip
        // format; escaping keeps the "+" of an offset such as +02:00 from arriving as a space.
        var path = $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&endDateTime={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}";
        // The loop ends when a page carries no @odata.nextLink, which leaves path null.
        while (path != null)
        {
            var page = await Get<GraphPage<Office365CalendarEvent>>(token, path).ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;
            // The next link is absolute, and an absolute request URI replaces BaseAddress, so
            // later pages go exactly where Graph points.
            path = page.NextLink;
        }
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string token) =>
        Get<Office365TimeZone>(token, "me/mailboxSettings/timeZone");

    private async Task<T> Get<T>(string token, string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return JsonSerializer.Deserialize<T>(content, JsonOptions);

        // A Graph error body has the form {"error":{"code":…,"message":…}}; a body that is not
        // JSON makes Deserialize throw JsonException instead, and JSON without "error" leaves
        // error null.
        var error = JsonSerializer.Deserialize<GraphErrorResponse>(content, JsonOptions)?.Error;
        // For example, a 403 with code MailboxNotEnabledForRESTAPI gives "403
        // MailboxNotEnabledForRESTAPI: …"; with no error object it is just "403 : ".
        var message = $"{(int)response.StatusCode} {error?.Code}: {error?.Message}";
        // Only the not-licensed code gets EWSNotLicensedException; every other failure, including
        // a missing error object, throws Office365ExceptionBase.
        throw error?.Code == NotLicensedErrorCode ? new EWSNotLicensedException(message) : new Office365ExceptionBase(message);
    }

    private class GraphPage<T>
    {
        public T[] Value { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    private class GraphErrorResponse
    {
        public GraphError Error { get; set; }
    }

    private class GraphError
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
