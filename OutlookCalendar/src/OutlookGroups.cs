/*
 * Holds Group objects for Outlook categories plus one replaceable default group, and resolves an
 * item's category string to one of them. SetDefaultGroup keeps at most one default in the list by
 * removing the previous one before adding the new one. GetGroup needs a default to have been set
 * first, and MapOutlookColorToColor turns category color indices into RGB values.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.Helpers;
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookGroups : List<Group>
  {
    /// <summary>
    /// Stays null until SetDefaultGroup is first called.
    /// </summary>
    private Group currentDefaultGroup;

    public void SetDefaultGroup(Group defaultGroup)
    {
      // On the first call the field is null and normally not in the list, so nothing is removed;
      // afterwards only the first occurrence of the old default is removed.
      if (Contains(currentDefaultGroup)) Remove(currentDefaultGroup);
      currentDefaultGroup = defaultGroup;

      Add(currentDefaultGroup);
    }

    /// <summary>
    /// Indices 0 through 25 map to fixed RGB triples through ColorHelper; any other value throws
    /// ArgumentOutOfRangeException, with the resource text as its parameter name.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
      switch (outlookColor)
      {
        case 0:
          return ColorHelper.RgbValuesToColor(0, 120, 212);
        case 1:
          return ColorHelper.RgbValuesToColor(164, 38, 44);
        case 2:
          return ColorHelper.RgbValuesToColor(104, 33, 122);
        case 3:
          return ColorHelper.RgbValuesToColor(215, 59, 1);
        case 4:
          return ColorHelper.RgbValuesToColor(142, 140, 216);
        case 5:
          return ColorHelper.RgbValuesToColor(223, 13, 135);
        case 6:
          return ColorHelper.RgbValuesToColor(0, 178, 148);
        case 7:
          return ColorHelper.RgbValuesToColor(141, 155, 161);
        case 8:
          return ColorHelper.RgbValuesToColor(126, 89, 66);
        case 9:
          return ColorHelper.RgbValuesToColor(231, 72, 86);
        case 10:
          return ColorHelper.RgbValuesToColor(206, 175, 14);
        case 11:
          return ColorHelper.RgbValuesToColor(206, 103, 0);
        case 12:
          return ColorHelper.RgbValuesToColor(170, 0, 111);
        case 13:
          return ColorHelper.RgbValuesToColor(40, 40, 40);
        case 14:
          return ColorHelper.RgbValuesToColor(41, 41, 41);
        case 15:
          return ColorHelper.RgbValuesToColor(42, 42, 42);
        case 16:
          return ColorHelper.RgbValuesToColor(134, 134, 134);
        case 17:
          return ColorHelper.RgbValuesToColor(118, 0, 186);
        case 18:
          return ColorHelper.RgbValuesToColor(0, 0, 239);
        case 19:
          return ColorHelper.RgbValuesToColor(103, 118, 135);
        case 20:
          return ColorHelper.RgbValuesToColor(156, 0, 89);
        case 21:
          return ColorHelper.RgbValuesToColor(100, 35, 61);
        case 22:
          return ColorHelper.RgbValuesToColor(205, 101, 1);
        case 23:
          return ColorHelper.RgbValuesToColor(255, 175, 42);
        case 24:
          return ColorHelper.RgbValuesToColor(122, 206, 73);
        case 25:
          return ColorHelper.RgbValuesToColor(105, 172, 6);
        default:
          throw new ArgumentOutOfRangeException(Resources.UnknownCategoryText);
      }
    }

    /// <summary>
    /// Throws when no default is set, and returns the default for a null or empty string. Otherwise
    /// only the first comma-separated category, trimmed, is matched case-sensitively against
    /// DisplayName; for "Work, Travel" it looks up "Work". With no match, it falls back to the
    /// default.
    /// </summary>
    public Group GetGroup(string categories)
    {
      if (DefaultGroup == null)
      {
        throw new Exception(Resources.DefaultGroupMissingText);
      }

      if (string.IsNullOrEmpty(categories))
      {
        return DefaultGroup;
      }

      var firstCategory = categories.Split(new[] { ',' }, StringSplitOptions.None)[0].Trim();
      var group = Find(g => g.DisplayName == firstCategory);

      if (group == null)
      {
        group = DefaultGroup;
      }

      return group;
    }

    public Group DefaultGroup => currentDefaultGroup;
  }
}
