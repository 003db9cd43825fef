// Stand-in for the remote calendar services: one small server that answers the Google Calendar v3,
// Microsoft Graph and Exchange Web Services (FindItem) requests the plug-ins make from the
// calendars and events it holds, filtering by the range asked and refusing requests without the
// expected credentials. Over HTTPS it serves a self-signed certificate for this machine, trusted
// (in the current user's root store) only while it runs.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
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
    private readonly X509Certificate2 trustedCertificate;

    private CalendarService(WebApplication app, X509Certificate2 trustedCertificate)
    {
        this.app = app;
        this.trustedCertificate = trustedCertificate;
    }

    /// <summary>The address the server listens on, such as http://127.0.0.1:5123.</summary>
    public string Address => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>Starts serving on the address; port 0 picks a free one, an https address uses a trusted self-signed certificate.</summary>
    public static async Task<CalendarService> StartAsync(CalendarData data, string url = "http://127.0.0.1:0")
    {
        var address = new Uri(url);
        var certificate = address.Scheme == Uri.UriSchemeHttps ? CreateTrustedCertificate() : null;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, address.Port, listen =>
        {
            if (certificate != null)
                listen.UseHttps(certificate);
        }));
        var app = builder.Build();
        MapGoogle(app, data);
        MapGraph(app, data);
        MapExchangeWebServices(app, data);
        await app.StartAsync();
        return new CalendarService(app, certificate);
    }

    private static X509Certificate2 CreateTrustedCertificate()
    {
        using var key = RSA.Create(2048);
        // A subject of its own, so that a certificate left behind by another run is never taken for it.
        var request = new CertificateRequest($"CN=localhost calendar stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(7));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        return certificate;
    }

    /// <summary>
    /// Accepts only the one fixed token from the data, compared as exact text, unlike the real
    /// services, which check the tokens they issued.
    /// </summary>
    private static bool HasToken(HttpContext context, CalendarData data) =>
        context.Request.Headers.Authorization == $"Bearer {data.AccessToken}";

    private static DateTimeOffset Query(HttpContext context, string name) =>
        DateTimeOffset.Parse(context.Request.Query[name].ToString(), CultureInfo.InvariantCulture);

    private static void MapGoogle(WebApplication app, CalendarData data)
    {
        // The whole list comes back in one page with no nextPageToken, and pageToken is ignored,
        // whereas Google splits long lists into pages.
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

    private static void MapGraph(WebApplication app, CalendarData data)
    {
        app.MapGet("/v1.0/me/calendars", (HttpContext context) => GraphAnswer(context, data, () => new
        {
            value = data.Calendars.Select(c => new { id = c.Id, name = c.Name, hexColor = c.Color ?? "", isDefaultCalendar = c.IsDefault }),
        }));

        // An unknown calendar id yields an empty list with status 200, where Graph answers 404; no
        // @odata.nextLink is ever sent.
        app.MapGet("/v1.0/me/calendars/{id}/calendarView", (HttpContext context, string id) => GraphAnswer(context, data, () =>
        {
            var (from, to) = (Query(context, "startDateTime"), Query(context, "endDateTime"));
            return new
            {
                value = data.Calendars.Where(c => c.Id == id).SelectMany(c => c.Events).Where(e => e.Overlaps(from, to)).Select(e => new
                {
                    id = e.Id,
                    subject = e.Subject,
                    isAllDay = e.IsAllDay,
                    start = GraphTime(e, e.Start),
                    end = GraphTime(e, e.End),
                    location = new { displayName = e.Location ?? "" },
                    categories = e.Categories ?? [],
                }),
            };
        }));

        app.MapGet("/v1.0/me/mailboxSettings/timeZone", (HttpContext context) => GraphAnswer(context, data, () => new { value = data.TimeZone }));
    }

    private static IResult GraphAnswer(HttpContext context, CalendarData data, Func<object> answer) =>
        !HasToken(context, data) ? GraphError(401, "InvalidAuthenticationToken", "Access token is empty or invalid.")
        : data.NotLicensed ? GraphError(403, "MailboxNotEnabledForRESTAPI", "The mailbox is either inactive, soft-deleted, or is hosted on-premise.")
        : Results.Json(answer());

    private static IResult GraphError(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    // Graph gives timed events in UTC, and all-day events as their dates at midnight.
    private static object GraphTime(EventEntry e, DateTimeOffset time) => new
    {
        dateTime = (e.IsAllDay ? time.DateTime : time.UtcDateTime).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        timeZone = "UTC",
    };

    private static void MapExchangeWebServices(WebApplication app, CalendarData data)
    {
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace m = "http://schemas.microsoft.com/exchange/services/2006/messages";
        XNamespace t = "http://schemas.microsoft.com/exchange/services/2006/types";
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data.UserName}:{data.Password}"));

        app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            if (context.Request.Headers.Authorization != expected)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"calendar\"";
                return Results.Unauthorized();
            }

            var view = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, default)).Descendants(m + "CalendarView").Single();
            var (from, to) = (DateTimeOffset.Parse(view.Attribute("StartDate")!.Value, CultureInfo.InvariantCulture), DateTimeOffset.Parse(view.Attribute("EndDate")!.Value, CultureInfo.InvariantCulture));
            // Only the CalendarView is read: the default calendar is searched whatever
            // ParentFolderIds asks for, and IncludesLastItemInRange stays true even when
            // MaxEntriesReturned cut the list, whereas Exchange sets it false in that case.
            var calendar = data.Calendars.FirstOrDefault(c => c.IsDefault) ?? data.Calendars.First();
            var items = calendar.Events.Where(e => e.Overlaps(from, to)).Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue).Select(e => new XElement(t + "CalendarItem",
                new XElement(t + "ItemId", new XAttribute("Id", e.Id), new XAttribute("ChangeKey", "1")),
                new XElement(t + "Subject", e.Subject),
                new XElement(t + "Categories", (e.Categories ?? []).Select(c => new XElement(t + "String", c))),
                new XElement(t + "Start", EwsTime(e.Start)),
                new XElement(t + "End", EwsTime(e.End)),
                new XElement(t + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
                new XElement(t + "Location", e.Location ?? "")));
            var response = new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body",
                new XElement(m + "FindItemResponse", new XElement(m + "ResponseMessages",
                    new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                        new XElement(m + "ResponseCode", "NoError"),
                        new XElement(m + "RootFolder", new XAttribute("IncludesLastItemInRange", "true"), new XElement(t + "Items", items))))))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    // Exchange Web Services gives times in UTC.
    private static string EwsTime(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync();
        if (trustedCertificate == null)
            return;
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(X509CertificateLoader.LoadCertificate(trustedCertificate.RawData));
        trustedCertificate.Dispose();
    }
}
