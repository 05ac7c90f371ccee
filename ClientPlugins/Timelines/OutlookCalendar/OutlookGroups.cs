/*
 * Holds the groups built from Outlook categories plus one default group, and picks the group for
 * an appointment from its category text. The importer first adds the category groups, then calls
 * SetDefaultGroup before each calendar. GetGroup can only be used after a default has been set.
 */
using System;
using Finkit.ManicTime.Plugins.Groups;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        private Group defaultGroup;
        public Group DefaultGroup
        {
            get
            {
                return defaultGroup;
            }
        }
        /// <summary>
        /// The previous default is removed before the new one is added, so repeated calls leave
        /// only the latest default in the list. On the first call the old value is null and nothing
        /// is removed.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (base.Contains(this.defaultGroup))
                base.Remove(this.defaultGroup);
            this.defaultGroup = defaultGroup;
            base.Add(this.defaultGroup);
        }

        /// <summary>
        /// Maps the Color value of an Outlook category, from 0 to 25, to a packed colour value. Any
        /// other value throws ArgumentOutOfRangeException, which the importer catches.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor(4, 9, 3);
                case 1: return ColorHelper.RgbValuesToColor(204, 5, 41);
                case 2: return ColorHelper.RgbValuesToColor(225, 84, 14);
                case 3: return ColorHelper.RgbValuesToColor(246, 198, 35);
                case 4: return ColorHelper.RgbValuesToColor(14, 123, 11);
                case 5: return ColorHelper.RgbValuesToColor(11, 137, 108);
                case 6: return ColorHelper.RgbValuesToColor(36, 71, 190);
                case 7: return ColorHelper.RgbValuesToColor(88, 18, 166);
                case 8: return ColorHelper.RgbValuesToColor(152, 5, 151);
                case 9: return ColorHelper.RgbValuesToColor(214, 5, 118);
                case 10: return ColorHelper.RgbValuesToColor(77, 89, 97);
                case 11: return ColorHelper.RgbValuesToColor(77, 107, 36);
                case 12: return ColorHelper.RgbValuesToColor(33, 42, 49);
                case 13: return ColorHelper.RgbValuesToColor(40, 40, 40);
                case 14: return ColorHelper.RgbValuesToColor(41, 41, 41);
                case 15: return ColorHelper.RgbValuesToColor(57, 57, 57);
                case 16: return ColorHelper.RgbValuesToColor(93, 109, 14);
                case 17: return ColorHelper.RgbValuesToColor(118, 3, 38);
                case 18: return ColorHelper.RgbValuesToColor(147, 55, 0);
                case 19: return ColorHelper.RgbValuesToColor(182, 122, 0);
                case 20: return ColorHelper.RgbValuesToColor(0, 78, 5);
                case 21: return ColorHelper.RgbValuesToColor(0, 102, 117);
                case 22: return ColorHelper.RgbValuesToColor(0, 55, 138);
                case 23: return ColorHelper.RgbValuesToColor(53, 10, 97);
                case 24: return ColorHelper.RgbValuesToColor(101, 3, 98);
                case 25: return ColorHelper.RgbValuesToColor(107, 3, 56);
                default:
                    throw new ArgumentOutOfRangeException("category color to be mapped");
            }
        }

        /// <summary>
        /// Returns DefaultGroup for an empty string. Otherwise only the first comma-separated
        /// entry, trimmed, is matched exactly and case-sensitively against DisplayName. For
        /// example, "Travel, Meetings" looks up "Travel"; an entry with no match falls back to the
        /// default.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception("Internal error in 'OutlookGroups.GetGroup()': 'DefaultGroup' is null.");
            }
            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }
            string category = categories.Split(',').First().Trim();
            var result = this.FirstOrDefault(g => g.DisplayName == category);
            if (result == null)
            {
                result = DefaultGroup;
            }
            return result;
        }
    }
}
