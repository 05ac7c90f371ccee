/*
 * Checks the text lines the host lists. Each calendar plug-in must register a timeline type with
 * its loader, fetcher and wizard page, plus a source type, and the custom title plug-in must
 * register its document retriever.
 */
using System.Linq;
using Xunit;

namespace Tests;

public class PluginLoadingTests
{
    [Theory]
    [InlineData("ManicTime/ExchangeCalendar", "ExchangeCalendarDayViewLoader", "ExchangeCalendarActivityFetcher", "AddExchangeCalendarSourceTimelineViewModel")]
    [InlineData("ManicTime/GoogleCalendar", "GoogleCalendarDayViewLoader", "GoogleCalendarActivityFetcher", "AddGoogleCalendarTimelineViewModel")]
    [InlineData("ManicTime/OutlookCalendar", "OutlookCalendarDayViewLoader", "OutlookCalendarActivityFetcher", "AddOutlookCalendarSourceTimelineViewModel")]
    public void Calendar_plugin_registers_its_types_loader_fetcher_and_wizard_page(string typeName, string loader, string fetcher, string wizardPage)
    {
        var types = TestHost.Create().ListTypes().ToArray();

        // A timeline type line starts with "timeline type <name>:" and must name all three
        // classes. The source type is on a line of its own.
        Assert.Contains(types, line => line.StartsWith($"timeline type {typeName}:") && line.Contains($"loader {loader}") &&
                                       line.Contains($"fetcher {fetcher}") && line.Contains($"wizard page {wizardPage}"));
        Assert.Contains(types, line => line.StartsWith($"source type {typeName}:"));
    }

    [Fact]
    public void Custom_title_plugin_registers_its_document_retriever()
    {
        Assert.Contains("document retriever CustomTitleRetreiver", TestHost.Create().ListTypes());
    }
}
