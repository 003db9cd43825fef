/*
 * Reads Outlook appointments through late-bound COM calls and turns them into plugin Activity
 * objects, and lists the calendar folders a user can choose from. GetEvents attaches to a running
 * Outlook or starts one, loads the category groups, then for each configured calendar restricts
 * its items to those overlapping from–to and walks them in start order. Each item becomes an
 * Activity grouped either by its first category or by a per-subject group. GetAllCalendarFolders
 * creates an Outlook instance and has AddCalendarFolders recurse through the folder tree,
 * collecting folder paths and entry IDs. COM objects are released with Marshal.ReleaseComObject
 * once the code is done with them, and the application object is released in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public static class OutlookCalendarImporter
  {
    /// <summary>
    /// Late-binds a member call through reflection on the COM object's runtime type, with no
    /// binder, passing the caller's binding flags and arguments unchanged.
    /// </summary>
    private static object InvokeMember(object target, string memberName, BindingFlags bindingFlags, params object[] args)
    {
      return target.GetType().InvokeMember(
        memberName,
        bindingFlags,
        null,
        target,
        args);
    }

    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
      // Starts as null so the finally block releases the application only when one was actually
      // obtained.
      object outlookApplication = null;

      try
      {
        try
        {
          try
          {
            outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
          }
          catch (FileNotFoundException ex)
          {
            // Only a FileNotFoundException whose message contains this text is logged and retried
            // once; any other one propagates, and a COMException from the retry falls to the outer
            // catch.
            if (!ex.Message.Contains("provided as an argument")) throw;

            ApplicationLog.WriteError(ex);
            outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
          }
        }
        catch (COMException ex)
        {
          // If attaching throws a COMException, the error is logged and a new Outlook instance is
          // created from the ProgID instead.
          ApplicationLog.WriteError(ex);
          outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }

        // The session is needed later to resolve calendars that carry an explicit entry ID.
        object session = InvokeMember(outlookApplication, "Session", BindingFlags.GetProperty | BindingFlags.Static);
        List<Activity> ret = new List<Activity>();
        OutlookGroups groups = new OutlookGroups();
        // This object serves the Categories lookup and GetDefaultFolder; both the member name and
        // its argument come from StringLookup.
        object outlookNamespace = InvokeMember(outlookApplication, StringLookup.GetString(22842), BindingFlags.InvokeMethod | BindingFlags.Static, StringLookup.GetString(22831));

        // A COMException while reading categories is swallowed, so import continues with only the
        // calendar default group, which GetGroup then returns for every item.
        try
        {
          IEnumerable groupCategories = (IEnumerable)InvokeMember(outlookNamespace, "Categories", BindingFlags.GetProperty | BindingFlags.Static);
          foreach (var item in groupCategories)
          {
            var group = getNewGroup();
            // The category name is used as DisplayName, DisplayKey and SourceId, and GetGroup
            // matches item categories against DisplayName.
            group.DisplayName = InvokeMember(item, "Name", BindingFlags.GetProperty | BindingFlags.Static).ToString();
            group.DisplayKey = group.DisplayName;
            // A color index outside 0–25 throws ArgumentOutOfRangeException, which the
            // COMException catch does not handle, so it propagates out of GetEvents.
            group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(item, "Color", BindingFlags.GetProperty | BindingFlags.Static));
            group.SourceId = group.DisplayName;

            groups.Add(group);
          }

          Marshal.ReleaseComObject(groupCategories);
        }
        catch (COMException)
        {
        }

        // Keeps items that start before `to` and end after `from`, formatted with the culture's
        // "g" pattern; for a 9:00–17:00 window, an 8:00–9:30 meeting passes and an 8:00–9:00 one
        // does not.
        string filter = "[Start] < '" + to.ToString("g") + "' AND [End] > '" + from.ToString("g") + "'";
        foreach (var outlookCalendar in outlookCalendars)
        {
          // A null OutlookCalendarId selects the namespace's default folder for argument 9;
          // otherwise the folder is resolved by entry ID through the session.
          object calendarFolder = outlookCalendar.OutlookCalendarId == null ? InvokeMember(outlookNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod | BindingFlags.Static, 9) : InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod | BindingFlags.Static, outlookCalendar.OutlookCalendarId);
          object calendarItems = InvokeMember(calendarFolder, "Items", BindingFlags.InvokeMethod | BindingFlags.Static, null);

          // Each calendar's group replaces the previous default, so unmatched categories fall back
          // to the calendar currently being read.
          Group calendarGroup = getNewGroup();
          calendarGroup.Color = outlookCalendar.Color;
          calendarGroup.DisplayName = outlookCalendar.Name;
          calendarGroup.DisplayKey = calendarGroup.DisplayName;
          calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
          groups.SetDefaultGroup(calendarGroup);

          // Outlook only expands recurring appointments when the collection is sorted by [Start]
          // and IncludeRecurrences is set before Restrict, so these three calls must stay in this
          // order.
          InvokeMember(calendarItems, "Sort", BindingFlags.InvokeMethod | BindingFlags.Static, "[Start]", false);
          InvokeMember(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty | BindingFlags.Static, true);
          object restrictedItems = InvokeMember(calendarItems, "Restrict", BindingFlags.InvokeMethod | BindingFlags.Static, filter);
          object resultItem = InvokeMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod | BindingFlags.Static, null);
          // Recreated per calendar, so the same subject in two calendars produces two separate
          // groups.
          var subjectGroups = new Dictionary<string, Group>();

          while (resultItem != null)
          {
            DateTime localStart = (DateTime)InvokeMember(resultItem, "LocalStart", BindingFlags.GetProperty | BindingFlags.Static, null);
            DateTime localEnd = (DateTime)InvokeMember(resultItem, "LocalEnd", BindingFlags.GetProperty | BindingFlags.Static, null);
            bool allDayEvent = (bool)InvokeMember(resultItem, "AllDayEvent", BindingFlags.GetProperty | BindingFlags.Static, null);

            // && binds tighter than ||: a timed event must overlap the window inclusively and have
            // positive length, so zero-length events are dropped; an all-day event is kept only
            // when its unshifted start is at or before the shifted start date of `from`.
            if (!allDayEvent && localStart <= to && localEnd >= from && localStart < localEnd || allDayEvent && localStart.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift))
            {
              string subject = InvokeMember(resultItem, "Subject", BindingFlags.GetProperty | BindingFlags.Static, null)?.ToString();
              string details = InvokeMember(resultItem, StringLookup.GetString(23141), BindingFlags.GetProperty | BindingFlags.Static, null)?.ToString();
              string location = InvokeMember(resultItem, "Location", BindingFlags.GetProperty | BindingFlags.Static, null)?.ToString();
              string sourceId = InvokeMember(resultItem, StringLookup.GetString(23165), BindingFlags.GetProperty | BindingFlags.Static, null)?.ToString();
              string body = InvokeMember(resultItem, "Body", BindingFlags.GetProperty | BindingFlags.Static, null)?.ToString();

              Activity activity = getNewActivity();
              activity.SourceId = sourceId;
              // For example, subject "Standup" with location "Room 2" gives "Standup (Room 2)"; an
              // empty location adds nothing.
              activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");

              string categories = InvokeMember(resultItem, "Categories", BindingFlags.GetProperty | BindingFlags.Static, null)?.ToString();

              if (useCategories)
              {
                activity.Group = groups.GetGroup(categories);
              }
              else
              {
                // Grouping ignores case through ToLower, but the group keeps the casing seen
                // first, so "Standup" then "standup" share one group named "Standup".
                string subjectKey = subject;

                if (!subjectGroups.ContainsKey(subjectKey.ToLower()))
                {
                  Group group = getNewGroup();
                  group.DisplayName = subjectKey;
                  group.DisplayKey = group.DisplayName;
                  group.Color = RandomColorGenerator.GetRandomColor(subjectKey);
                  group.SourceId = subjectKey;
                  subjectGroups.Add(subjectKey.ToLower(), group);
                }

                activity.Group = subjectGroups[subjectKey.ToLower()];
              }

              // Both details and body give the looked-up prefix, details, a newline, then body;
              // details alone gives prefix plus details; body alone gives body; neither gives an
              // empty string.
              activity.TooltipDescription = (!string.IsNullOrEmpty(details) || !string.IsNullOrEmpty(body) ? (!string.IsNullOrEmpty(details) ? (!string.IsNullOrEmpty(body) ? StringLookup.GetString(23046) + details + Environment.NewLine + body : StringLookup.GetString(23046) + details) : body) : "");
              string description = activity.TooltipDescription;
              // The combined text is passed through both DisplayName extensions, and the second
              // result overwrites the raw tooltip set above.
              activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
              activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

              if (allDayEvent)
              {
                // All-day events span the whole requested window and are marked inactive.
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
              }
              else
              {
                // Timed events are clipped to the window; an 8:00–10:00 meeting in a 9:00–17:00
                // window becomes 9:00–10:00.
                activity.StartTime = from > localStart ? from : localStart;
                activity.EndTime = to < localEnd ? to : localEnd;
              }

              ret.Add(activity);
            }

            // Each item is released before the next one is fetched, and the loop ends when GetNext
            // returns null.
            Marshal.ReleaseComObject(resultItem);
            resultItem = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod | BindingFlags.Static, null);
          }

          Marshal.ReleaseComObject(restrictedItems);
          Marshal.ReleaseComObject(calendarItems);
          Marshal.ReleaseComObject(calendarFolder);
        }

        Marshal.ReleaseComObject(outlookNamespace);
        Marshal.ReleaseComObject(session);
        return ret.ToArray();
      }
      finally
      {
        if (outlookApplication != null) Marshal.ReleaseComObject(outlookApplication);
      }
    }

    /// <summary>
    /// Always creates a new Outlook instance rather than attaching to one; if the ProgID is not
    /// registered, it throws InvalidOperationException with the resource message.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
      object outlookApplication = null;
      try
      {
        Type typeFromProgId = Type.GetTypeFromProgID("Outlook.Application");
        if (typeFromProgId == null)
        {
          throw new InvalidOperationException(Resources.CannotConnectToOutlookMessage);
        }
        outlookApplication = Activator.CreateInstance(typeFromProgId);

        object session = InvokeMember(outlookApplication, "Session", BindingFlags.GetProperty | BindingFlags.Static);
        object rootFolders = InvokeMember(session, "Folders", BindingFlags.GetProperty | BindingFlags.Static);

        List<OutlookCalendarFolder> list = new List<OutlookCalendarFolder>();
        // Starts at the store level with an empty path and depth 0.
        AddCalendarFolders(list, "", rootFolders, 0);
        Marshal.ReleaseComObject(session);
        Marshal.ReleaseComObject(rootFolders);
        return list;
      }
      finally
      {
        if (outlookApplication != null) Marshal.ReleaseComObject(outlookApplication);
      }
    }

    /// <summary>
    /// Walks sibling folders using looked-up member names until the call returns null. It descends
    /// into a folder whose default item type is 1 at any depth, and into other folders only at
    /// depths 0 and 1.
    /// </summary>
    private static void AddCalendarFolders(List<OutlookCalendarFolder> folders, string parentPath, object parentFolders, int depth)
    {
      object folder = InvokeMember(parentFolders, StringLookup.GetString(23656), BindingFlags.InvokeMethod | BindingFlags.Static, null);

      while (folder != null)
      {
        try
        {
          object defaultItemType = InvokeMember(folder, "DefaultItemType", BindingFlags.GetProperty | BindingFlags.Static);
          object folderName = InvokeMember(folder, "Name", BindingFlags.GetProperty | BindingFlags.Static);
          // Top-level folders use their bare name; deeper ones are joined with backslashes, as in
          // "Mailbox\Calendar".
          string path = !string.IsNullOrEmpty(parentPath) ? parentPath + "\\" + folderName?.ToString() : folderName.ToString();

          if ((int) defaultItemType == 1)
          {
            object entryId = InvokeMember(folder, "EntryID", BindingFlags.GetProperty | BindingFlags.Static);
            folders.Add(new OutlookCalendarFolder()
            {
              Name = path,
              Id = entryId.ToString()
            });
          }

          object subFolders = InvokeMember(folder, "Folders", BindingFlags.GetProperty | BindingFlags.Static);
          if ((int) defaultItemType == 1 || depth <= 1)
          {
            AddCalendarFolders(folders, path, subFolders, depth + 1);
          }

          Marshal.ReleaseComObject(subFolders);
        }
        catch (Exception ex)
        {
          // A failure on one folder is logged and only that folder is skipped, so the sibling walk
          // continues.
          ApplicationLog.WriteError(ex);
        }
        finally
        {
          // The folder is released and the walk advances in finally, so this happens even after a
          // logged error; an exception from the advance call itself propagates.
          Marshal.ReleaseComObject(folder);
          folder = InvokeMember(parentFolders, StringLookup.GetString(23590), BindingFlags.InvokeMethod | BindingFlags.Static, null);
        }
      }
    }
  }
}
