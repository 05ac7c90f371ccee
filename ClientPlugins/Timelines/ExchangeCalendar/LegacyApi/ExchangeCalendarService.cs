/*
 * Sends one SOAP FindItem request to an Exchange Web Services endpoint with the account's network
 * credentials. It maps each CalendarItem element of the reply to a CalendarItemType. The call
 * blocks until the reply has been read and parsed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

/// <summary>
/// Reads an on-premises Exchange calendar through Exchange Web Services.
/// </summary>
public static class ExchangeCalendarService
{
    /// <summary>
    /// Used both in the request's t prefix and to find the reply's elements, so the two must stay
    /// the same.
    /// </summary>
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    /// <summary>
    /// FindItem with a calendar view from..to on the account's calendar folder. The account text is
    /// "user:password": the user name up to the first colon, the password after it.
    /// </summary>
    public static CalendarItemType[] GetCalendarItems(string serverUrl, string account, DateTime from, DateTime to)
    {
        // Only the first colon splits, so a password may itself contain colons: "u:p:w" gives user
        // "u" and password "p:w".
        var separator = account.IndexOf(':');
        // The handler is disposed together with the client at the end of the method, so no
        // connection outlives the call.
        using var handler = new HttpClientHandler { Credentials = new NetworkCredential(account[..separator], account[(separator + 1)..]) };
        using var client = new HttpClient(handler);
        // Both bounds are converted to UTC and written with a trailing Z, so the server reads them
        // as UTC whatever the machine's zone.
        var request = $"""
            <?xml version="1.0" encoding="utf-8"?>
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/" xmlns:t="{Types}" xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages">
              <soap:Body>
                <m:FindItem Traversal="Shallow">
                  <m:ItemShape><t:BaseShape>AllProperties</t:BaseShape></m:ItemShape>
                  <m:CalendarView StartDate="{from.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}" EndDate="{to.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}" />
                  <m:ParentFolderIds><t:DistinguishedFolderId Id="calendar" /></m:ParentFolderIds>
                </m:FindItem>
              </soap:Body>
            </soap:Envelope>
            """;
        // .Result waits for the asynchronous post on the calling thread.
        using var response = client.PostAsync(serverUrl, new StringContent(request, Encoding.UTF8, "text/xml")).Result;
        // Any non-success status throws HttpRequestException before the body is parsed.
        response.EnsureSuccessStatusCode();
        var document = XDocument.Parse(response.Content.ReadAsStringAsync().Result);
        // Descendants finds CalendarItem at any depth of the envelope. A missing Subject, Location
        // or ItemId comes out null. Missing Categories gives null rather than an empty array. A
        // missing IsAllDayEvent gives false. Start and End are read in UTC mode and so come out as
        // UTC DateTime values.
        return document.Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
        {
            ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
            Subject = (string)item.Element(Types + "Subject"),
            Location = (string)item.Element(Types + "Location"),
            Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
            Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.Utc),
            End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.Utc),
            IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
        }).ToArray();
    }
}
