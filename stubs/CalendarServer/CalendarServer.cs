// Stand-in for the calendar services the calendar plug-ins read: Microsoft Graph (calendars,
// calendar view, mailbox time zone), the Google Calendar API v3 (calendar list, events) and
// Exchange Web Services (FindItem). It serves the calendars of a JSON data file to the bearer
// tokens and the account named there, and refuses any other.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CalendarServer;

public static class CalendarServer
{
    private const string GraphPath = "/graph/v1.0/";
    private const string GooglePath = "/google/calendar/v3/";
    private const string EwsPath = "/ews/Exchange.asmx";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    /// <summary>
    /// Usage: CalendarServer PREFIX DATAFILE, for example http://127.0.0.1:5080/ sample-data.json.
    /// </summary>
    public static void Main(string[] args)
    {
        Start(args[0], args[1]);
        Console.WriteLine($"Serving {args[1]} at {args[0]}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile));
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(context, data));
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext context, JsonNode data)
    {
        var path = context.Request.Url!.AbsolutePath;
        try
        {
            if (path.StartsWith(GraphPath))
                Graph(context, data["graph"], path[GraphPath.Length..]);
            else if (path.StartsWith(GooglePath))
                Google(context, data["google"], path[GooglePath.Length..]);
            else if (path == EwsPath)
                Ews(context, data["ews"]);
            else
                Respond(context, 404, "application/json", "{}");
        }
        catch (Exception e)
        {
            Respond(context, 500, "text/plain", e.ToString());
        }
    }

    private static void Graph(HttpListenerContext context, JsonNode graph, string path)
    {
        if (context.Request.Headers["Authorization"] != "Bearer " + graph["token"])
        {
            Respond(context, 401, "application/json", """{"error":{"code":"InvalidAuthenticationToken","message":"Access token validation failure."}}""");
            return;
        }

        var calendars = graph["calendars"]!.AsArray();
        var parts = path.Split('/');
        if (path == "me/mailboxSettings/timeZone")
        {
            RespondJson(context, new JsonObject { ["value"] = graph["timeZone"]!.DeepClone() });
        }
        else if (path == "me/calendars")
        {
            RespondPage(context, graph, calendars.Select(WithoutEvents).ToArray());
        }
        else if (parts.Length == 4 && parts[0] == "me" && parts[1] == "calendars" && parts[3] == "calendarView")
        {
            // Items are given in the mailbox time zone; the view keeps those that overlap the range.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById((string)graph["timeZone"]);
            var query = context.Request.QueryString;
            var start = ParseUtc(query["startDateTime"]);
            var end = ParseUtc(query["endDateTime"]);
            var calendar = calendars.Single(c => (string)c["id"] == Uri.UnescapeDataString(parts[2]));
            // Microsoft Graph returns calendarView times in UTC unless a Prefer outlook.timezone
            // header asks for another zone. This stub ignores that header and returns the stored
            // items unchanged.
            var items = calendar["events"]!.AsArray()
                .Where(item => ToUtc(item["start"], timeZone) < end && ToUtc(item["end"], timeZone) > start).ToArray();
            RespondPage(context, graph, items);
        }
        else
        {
            Respond(context, 404, "application/json", """{"error":{"code":"ResourceNotFound"}}""");
        }
    }

    /// <summary>
    /// One page of the items, the data file's pageSize long, with a link to the next page as the
    /// service gives it.
    /// </summary>
    private static void RespondPage(HttpListenerContext context, JsonNode graph, JsonNode[] items)
    {
        var query = context.Request.QueryString;
        // Graph's calendarView honours $top. This stub ignores $top and pages only by the data
        // file's pageSize, which defaults to 10.
        var pageSize = (int?)graph["pageSize"] ?? 10;
        var skip = int.Parse(query["$skip"] ?? "0", CultureInfo.InvariantCulture);
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(pageSize).Select(item => item!.DeepClone()).ToArray()) };
        if (skip + pageSize < items.Length)
        {
            var parameters = query.AllKeys.Where(key => key != "$skip").Select(key => $"{key}={query[key]}").Append($"$skip={skip + pageSize}");
            page["@odata.nextLink"] = $"{context.Request.Url!.GetLeftPart(UriPartial.Path)}?{string.Join("&", parameters)}";
        }
        RespondJson(context, page);
    }

    private static void Google(HttpListenerContext context, JsonNode google, string path)
    {
        if (context.Request.Headers["Authorization"] != "Bearer " + google["token"])
        {
            Respond(context, 401, "application/json", """{"error":{"code":401,"message":"Invalid Credentials"}}""");
            return;
        }

        var calendars = google["calendars"]!.AsArray();
        var parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path == "users/me/calendarList")
        {
            // The Google Calendar API pages calendarList with nextPageToken. This stub returns
            // every calendar in one response with no token.
            RespondJson(context, new JsonObject { ["items"] = new JsonArray(calendars.Select(WithoutEvents).ToArray()) });
        }
        else if (parts.Length == 4 && path.StartsWith("users/me/calendarList/"))
        {
            RespondJson(context, WithoutEvents(calendars.Single(c => (string)c["id"] == parts[3])));
        }
        else if (parts.Length == 3 && parts[0] == "calendars" && parts[2] == "events")
        {
            // All-day events have dates, read here as UTC days.
            var query = context.Request.QueryString;
            var start = ParseUtc(query["timeMin"]);
            var end = ParseUtc(query["timeMax"]);
            var calendar = calendars.Single(c => (string)c["id"] == parts[1]);
            var items = calendar["events"]!.AsArray()
                .Where(item => ParseUtc((string)(item["start"]!["dateTime"] ?? item["start"]!["date"])) < end &&
                               ParseUtc((string)(item["end"]!["dateTime"] ?? item["end"]!["date"])) > start);
            // The Google Calendar API's events.list pages with nextPageToken and honours
            // parameters such as maxResults and singleEvents. This stub returns every overlapping
            // event in one response, ignores all parameters except timeMin and timeMax, and never
            // expands recurring events.
            RespondJson(context, new JsonObject { ["items"] = new JsonArray(items.Select(item => item!.DeepClone()).ToArray()) });
        }
        else
        {
            Respond(context, 404, "application/json", """{"error":{"code":404,"message":"Not Found"}}""");
        }
    }

    /// <summary>
    /// FindItem with a CalendarView, answered for the data file's account with Basic
    /// authentication; other credentials get 401, as an Exchange server answers them.
    /// </summary>
    private static void Ews(HttpListenerContext context, JsonNode ews)
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ews["user"]}:{ews["password"]}"));
        if (context.Request.Headers["Authorization"] != expected)
        {
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ews\"");
            Respond(context, 401, "text/html", "401 - Unauthorized");
            return;
        }

        using var reader = new StreamReader(context.Request.InputStream);
        // Exchange answers FindItem for the folder, item shape and MaxEntriesReturned in the
        // request. This stub reads only the CalendarView dates, always answers Success, and
        // returns every matching item of the data file.
        var view = XDocument.Parse(reader.ReadToEnd()).Descendants(Messages + "CalendarView").Single();
        var start = ParseUtc((string)view.Attribute("StartDate"));
        var end = ParseUtc((string)view.Attribute("EndDate"));
        var items = ews["items"]!.AsArray()
            .Where(item => ParseUtc((string)item["start"]) < end && ParseUtc((string)item["end"]) > start)
            .Select(item => $"""
                <t:CalendarItem>
                  <t:ItemId Id="{item["id"]}" ChangeKey="1" />
                  <t:Subject>{Escape(item["subject"])}</t:Subject>
                  <t:Start>{item["start"]}</t:Start>
                  <t:End>{item["end"]}</t:End>
                  <t:IsAllDayEvent>{((bool?)item["isAllDay"] ?? false).ToString().ToLowerInvariant()}</t:IsAllDayEvent>
                  <t:Location>{Escape(item["location"])}</t:Location>
                  <t:Categories>{string.Concat((item["categories"]?.AsArray() ?? []).Select(c => $"<t:String>{Escape(c)}</t:String>"))}</t:Categories>
                </t:CalendarItem>
                """).ToArray();
        Respond(context, 200, "text/xml; charset=utf-8", $"""
            <?xml version="1.0" encoding="utf-8"?>
            <s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/">
              <s:Body>
                <m:FindItemResponse xmlns:m="{Messages}" xmlns:t="http://schemas.microsoft.com/exchange/services/2006/types">
                  <m:ResponseMessages>
                    <m:FindItemResponseMessage ResponseClass="Success">
                      <m:ResponseCode>NoError</m:ResponseCode>
                      <m:RootFolder TotalItemsInView="{items.Length}" IncludesLastItemInRange="true">
                        <t:Items>{string.Concat(items)}</t:Items>
                      </m:RootFolder>
                    </m:FindItemResponseMessage>
                  </m:ResponseMessages>
                </m:FindItemResponse>
              </s:Body>
            </s:Envelope>
            """);
    }

    private static JsonNode WithoutEvents(JsonNode calendar)
    {
        var copy = calendar!.DeepClone().AsObject();
        copy.Remove("events");
        return copy;
    }

    private static string Escape(JsonNode value) => System.Security.SecurityElement.Escape((string)value) ?? "";

    private static DateTime ParseUtc(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;

    private static DateTime ToUtc(JsonNode dateTimeTimeZone, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse((string)dateTimeTimeZone["dateTime"], CultureInfo.InvariantCulture), timeZone);

    private static void RespondJson(HttpListenerContext context, JsonNode body) => Respond(context, 200, "application/json", body.ToJsonString());

    private static void Respond(HttpListenerContext context, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
