/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities
 * clipped to a time window. It also lists the calendar folders a user can choose from. GetEvents
 * attaches to a running Outlook, or starts one, and loads the categories as groups. For each
 * requested calendar it filters the items with a Restrict query and walks them with
 * GetFirst/GetNext, making one activity per kept item, grouped by category or by subject.
 * GetAllCalendarFolders walks the folder tree through the recursive AddCalendarFolder. Every COM
 * call goes through InvokeMember, and the application object is released in a finally block even
 * when an error occurs.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Reflection;
  using System.Runtime.InteropServices;

  using Finkit.ManicTime.Plugins.Activities;
  using Finkit.ManicTime.Plugins.Groups;
  using Finkit.ManicTime.Shared;

  public static class OutlookCalendarImporter
  {
    public static Activity[] GetEvents(
      List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to)
    {
      object outlook = null;
      try
      {
        try
        {
          try
          {
            // Attaching to a running instance comes first. A FileNotFoundException whose message
            // is exactly the ProgID is logged and retried once; any other one is rethrown.
            outlook = Marshal.GetActiveObject("Outlook.Application");
          }
          catch (FileNotFoundException fileNotFoundException)
          {
            if (!fileNotFoundException.Message.Equals("Outlook.Application"))
            {
              throw;
            }

            Log.Error(fileNotFoundException);
            outlook = Marshal.GetActiveObject("Outlook.Application");
          }
        }
        catch (COMException exception)
        {
          Log.Error(exception);
          outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }

        var session = InvokeMember(outlook, "Session", BindingFlags.GetProperty);

        var activities = new List<Activity>();
        var outlookGroups = new OutlookGroups();

        var @namespace = InvokeMember(outlook, "GetNamespace", BindingFlags.InvokeMethod | BindingFlags.GetProperty, "MAPI");

        // Category loading may fail with a COMException. That failure is swallowed, so calendars
        // still import, just with no category groups in outlookGroups.
        try
        {
          var outlookCategories = (IEnumerable)InvokeMember(@namespace, "Categories", BindingFlags.GetProperty);
          foreach (var category in outlookCategories)
          {
            // Each category becomes a group whose display name, display key and imported id are
            // all the category name.
            var newGroup = getNewGroup();
            newGroup.DisplayName = InvokeMember(category, "Name", BindingFlags.GetProperty).ToString();
            newGroup.DisplayKey = newGroup.DisplayName;
            newGroup.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category, "Color", BindingFlags.GetProperty));
            newGroup.ImportedId = newGroup.DisplayName;

            outlookGroups.Add(newGroup);
          }

          Marshal.ReleaseComObject(outlookCategories);
        }
        catch (COMException)
        {
          // do nothing
        }

        // The filter keeps items that overlap the window: they start no later than `to` and end no
        // earlier than `from`. Dates are formatted with the current culture's "g" pattern.
        var range = "[Start] <= '" + to.ToString("g") + "' AND [End] >= '" + from.ToString("g") + "'";

        foreach (var outlookCalendarToImport in outlookCalendars)
        {
          // A calendar with a null id reads the namespace's default folder of kind 9. Otherwise
          // the folder is looked up by its stored entry id.
          var calendar = outlookCalendarToImport.OutlookCalendarId == null
                           ? InvokeMember(@namespace, "GetDefaultFolder", BindingFlags.InvokeMethod | BindingFlags.GetProperty, 9)
                           : InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod | BindingFlags.GetProperty, outlookCalendarToImport.OutlookCalendarId);

          var items = InvokeMember(calendar, "Items", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null);

          // This per-calendar group is set as the default on outlookGroups before the calendar's
          // items are read, so each calendar replaces the previous default.
          var calendarGroup = getNewGroup();
          calendarGroup.Color = outlookCalendarToImport.Color;
          calendarGroup.DisplayName = outlookCalendarToImport.Name;
          calendarGroup.DisplayKey = calendarGroup.DisplayName;
          calendarGroup.ImportedId = outlookCalendarToImport.OutlookCalendarId;
          outlookGroups.SetDefaultGroup(calendarGroup);

          // Outlook expands recurring occurrences only when the collection is sorted by [Start]
          // and IncludeRecurrences is set before Restrict is called. Reordering these calls would
          // drop recurrences.
          InvokeMember(items, "Sort", BindingFlags.InvokeMethod | BindingFlags.GetProperty, "[Start]", false);
          InvokeMember(items, "IncludeRecurrences", BindingFlags.SetProperty, true);

          var restrictedItems = InvokeMember(items, "Restrict", BindingFlags.InvokeMethod | BindingFlags.GetProperty, range);

          // A null return from GetFirst or GetNext ends the walk.
          var restrictedItem = InvokeMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null);

          // Subject groups are rebuilt for each calendar, so the same subject in two calendars
          // gives two separate groups.
          var groupsBySubject = new Dictionary<string, Group>();
          while (restrictedItem != null)
          {
            var taskStartTime = (DateTime)InvokeMember(restrictedItem, "Start", BindingFlags.GetProperty, null);
            var taskEndTime = (DateTime)InvokeMember(restrictedItem, "End", BindingFlags.GetProperty, null);

            // Despite its name, this flag tells whether the current item is an all-day event.
            var includeAllDayEvents = (bool)InvokeMember(restrictedItem, "AllDayEvent", BindingFlags.GetProperty, null);

            // Timed items must overlap the window and have positive length, so zero-length items
            // are dropped. All-day items are kept only if their start date is on or before from's
            // date. For example, with `from` on the 3rd at 08:00, an all-day event starting the
            // 3rd is kept and one starting the 4th is not.
            if ((!includeAllDayEvents && taskStartTime <= to && taskEndTime >= from && taskStartTime < taskEndTime) ||
                (includeAllDayEvents && taskStartTime.Date <= from.Date))
            {
              var subject = InvokeMember(restrictedItem, "Subject", BindingFlags.GetProperty, null).ToString();

              var attendees = InvokeMember(restrictedItem, "RequiredAttendees", BindingFlags.GetProperty, null).ToString();

              var entryId = InvokeMember(restrictedItem, "EntryID", BindingFlags.GetProperty, null).ToString();

              var location = InvokeMember(restrictedItem, "Location", BindingFlags.GetProperty, null).ToString();

              var activity = getNewActivity();
              activity.ImportedId = entryId;

              // For example, subject "Sync" with attendees "A; B" gives "Sync (A; B)". Empty
              // attendees leave the subject alone.
              activity.Name = subject + (string.IsNullOrEmpty(attendees) ? string.Empty : " (" + attendees + ")");

              var categories = InvokeMember(restrictedItem, "Categories", BindingFlags.GetProperty, null).ToString();
              if (useCategories)
              {
                activity.SetGroup(outlookGroups.GetGroup(categories));
              }
              else
              {
                // Groups are keyed by the lower-cased subject, so "Review" and "review" share one
                // group, displayed with whichever casing came first.
                var groupName = subject;
                if (!groupsBySubject.ContainsKey(groupName.ToLowerInvariant()))
                {
                  var group = getNewGroup();
                  group.DisplayName = groupName;
                  group.DisplayKey = group.DisplayName;
                  group.Color = OutlookColors.FromName(groupName);
                  group.ImportedId = groupName;

                  groupsBySubject.Add(groupName.ToLowerInvariant(), group);
                }

                activity.SetGroup(groupsBySubject[groupName.ToLowerInvariant()]);
              }

              activity.Description = location;

              // An all-day item covers the whole requested window rather than its own dates.
              if (includeAllDayEvents)
              {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsOngoing = false;
              }
              else
              {
                // Timed items are clipped to the window. For example, with a window of
                // 09:00–17:00, a meeting from 08:30 to 10:00 becomes 09:00–10:00.
                activity.StartTime = from > taskStartTime ? from : taskStartTime;
                activity.EndTime = to < taskEndTime ? to : taskEndTime;
              }

              activities.Add(activity);
            }

            // Each item is released before the next is fetched, so only one item is held at a
            // time.
            Marshal.ReleaseComObject(restrictedItem);
            restrictedItem = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null);
          }

          Marshal.ReleaseComObject(restrictedItems);
          Marshal.ReleaseComObject(items);
          Marshal.ReleaseComObject(calendar);
        }

        Marshal.ReleaseComObject(@namespace);
        Marshal.ReleaseComObject(session);

        // Activities from all calendars are returned together, in calendar order and then item
        // order.
        return activities.ToArray();
      }
      finally
      {
        if (outlook != null)
        {
          Marshal.ReleaseComObject(outlook);
        }
      }
    }

    /// <summary>
    /// Unlike GetEvents, this always creates an Outlook instance instead of attaching to a running
    /// one. It starts at the session's top-level folders with an empty prefix and depth 0.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
      object outlook = null;
      try
      {
        outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        var session = InvokeMember(outlook, "Session", BindingFlags.GetProperty);
        var rootFolders = InvokeMember(session, "Folders", BindingFlags.GetProperty);

        var calendars = new List<OutlookCalendarFolder>();
        AddCalendarFolder(calendars, string.Empty, rootFolders, 0);
        Marshal.ReleaseComObject(session);
        Marshal.ReleaseComObject(rootFolders);
        return calendars;
      }
      finally
      {
        if (outlook != null)
        {
          Marshal.ReleaseComObject(outlook);
        }
      }
    }

    /// <summary>
    /// Walks one level of sibling folders and adds those whose DefaultItemType is 1. Names are
    /// joined to the parent path with " \\ ", so a calendar under "Box" is named "Box \\ Calendar".
    /// An error in one folder is logged, and the walk moves on to the next sibling.
    /// </summary>
    private static void AddCalendarFolder(
      List<OutlookCalendarFolder> calendars, string folderPathPrefix, object folders, int depth)
    {
      var folder = InvokeMember(folders, "GetFirst", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null);
      while (folder != null)
      {
        try
        {
          var defaultItemType = InvokeMember(folder, "DefaultItemType", BindingFlags.GetProperty);
          var name = InvokeMember(folder, "Name", BindingFlags.GetProperty);
          var entryId = InvokeMember(folder, "EntryID", BindingFlags.GetProperty);

          if ((int)defaultItemType == 1 /* Calendar items */)
          {
            calendars.Add(
              new OutlookCalendarFolder
                {
                  Name =
                    string.IsNullOrEmpty(folderPathPrefix)
                      ? name.ToString()
                      : $"{folderPathPrefix} \\\\ {name?.ToString()}",
                  Id = entryId.ToString()
                });
          }

          var subfolders = InvokeMember(folder, "Folders", BindingFlags.GetProperty);
          // Recursion always continues below depths 0 and 1. Deeper down it follows only calendar
          // folders, so folders at depth 2 are listed, but their children are searched only when
          // the parent is a calendar.
          if ((int)defaultItemType == 1 || depth <= 1)
          {
            AddCalendarFolder(
              calendars,
              string.IsNullOrEmpty(folderPathPrefix)
                ? name.ToString()
                : $"{folderPathPrefix} \\\\ {name?.ToString()}",
              subfolders,
              depth + 1);
          }

          Marshal.ReleaseComObject(subfolders);
        }
        catch (Exception exception)
        {
          Log.Error(exception);
        }
        finally
        {
          // Releasing and advancing sit in finally, so a failing folder still moves the loop on
          // and never repeats.
          Marshal.ReleaseComObject(folder);
          folder = InvokeMember(folders, "GetNext", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null);
        }
      }
    }

    /// <summary>
    /// Late-bound reflection call on the COM object's runtime type. Passing a lone null binds it as
    /// a null args array, meaning the member is invoked with no arguments.
    /// </summary>
    private static object InvokeMember(object target, string name, BindingFlags bindingFlags, params object[] args)
    {
      return target.GetType().InvokeMember(name, bindingFlags, null, target, args);
    }
  }
}
