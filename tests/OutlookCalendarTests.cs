/*
 * Checks three parts of the Outlook plug-in: the group chosen for a category string, the colour
 * table, and how a timeline made through the host's registry reads back its settings.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void Category_group_is_the_first_listed_category_when_it_matches_else_the_calendars_default_group()
    {
        var groups = new OutlookGroups();
        var work = new Group { DisplayName = "Work" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(calendar);

        // Only the first comma-separated category is matched. "Work, Travel" finds Work, but
        // "Travel, Work" falls back to the default group, and so do empty and null.
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        Assert.Same(calendar, groups.GetGroup("Travel, Work"));
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup(null));
    }

    [Fact]
    public void Colour_map_covers_the_category_colours_0_to_25_only()
    {
        // Valid indexes run from 0 to 25. Anything outside that range throws
        // ArgumentOutOfRangeException.
        Assert.Equal(ColorHelper.RgbValuesToColor(4, 9, 3), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(107, 3, 56), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void Timeline_reads_back_the_calendars_and_category_setting_it_stored()
    {
        // The registry builds the timeline from the plug-in's timeline and source type names, and
        // the cast expects an OutlookCalendarTimeline back.
        var timeline = (OutlookCalendarTimeline)TestHost.Create().Registry.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);

        timeline.OutlookCalendars = [new OutlookCalendar { Name = "Work", OutlookCalendarId = "folder-1" }];
        timeline.UseCategories = false;

        Assert.Equal("folder-1", Assert.Single(timeline.OutlookCalendars).OutlookCalendarId);
        Assert.False(timeline.UseCategories);
    }
}
