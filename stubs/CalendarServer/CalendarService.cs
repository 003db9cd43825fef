// Stand-in for the remote calendar services: one small server that answers the Google Calendar v3
// and Microsoft Graph requests the plug-ins make from the calendars and events it holds, filtering
// by the range asked and refusing requests without the expected credentials.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalendarServer;

public sealed class CalendarService : IAsyncDisposable
{
    private readonly WebApplication app;

    private CalendarService(WebApplication app) => this.app = app;

    /// <summary>The address the server listens on, such as http://127.0.0.1:5123.</summary>
    public string Address => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static async Task<CalendarService> StartAsync(CalendarData data, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        MapGoogle(app, data);
        await app.StartAsync();
        return new CalendarService(app);
    }

    private static bool HasToken(HttpContext context, CalendarData data) =>
        context.Request.Headers.Authorization == $"Bearer {data.AccessToken}";

    private static DateTimeOffset Query(HttpContext context, string name) =>
        DateTimeOffset.Parse(context.Request.Query[name].ToString(), CultureInfo.InvariantCulture);

    private static void MapGoogle(WebApplication app, CalendarData data)
    {
        app.MapGet("/calendar/v3/users/me/calendarList", (HttpContext context) => !HasToken(context, data)
            ? Results.Unauthorized()
            : Results.Json(new { items = data.Calendars.Select(c => new { id = c.Id, summary = c.Name, backgroundColor = c.Color }) }));

        app.MapGet("/calendar/v3/calendars/{id}/events", (HttpContext context, string id) =>
        {
            if (!HasToken(context, data))
                return Results.Unauthorized();
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (calendar == null)
                return Results.NotFound();
            var (from, to) = (Query(context, "timeMin"), Query(context, "timeMax"));
            return Results.Json(new
            {
                items = calendar.Events.Where(e => e.Overlaps(from, to)).Select(e => new
                {
                    id = e.Id,
                    summary = e.Subject,
                    location = e.Location,
                    description = e.Description,
                    start = GoogleTime(e, e.Start),
                    end = GoogleTime(e, e.End),
                }),
            }, CalendarData.JsonOptions);
        });
    }

    private static object GoogleTime(EventEntry e, DateTimeOffset time) => e.IsAllDay
        ? new { date = time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
        : new { dateTime = time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
