/*
 * Fetches calendar entries for a timeline from one of two sources and converts them into
 * activities clipped to a time window. GetEvents picks the source from how the timeline is set up
 * and hands the items to the matching conversion overload. Each conversion creates one group, and
 * every activity from that call is attached to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Exchange365WebService;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Net.Http;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public static class ExchangeCalendarImporter
  {
    public static Activity[] GetEvents(
      ExchangeCalendarTimeline timeline,
      Func<Group> getNewGroup,
      Func<Activity> getNewActivity,
      DateTime from,
      DateTime to,
      Office365CalendarService office365CalenderService,
      Func<string, string> decryptPassword)
    {
      object password;
      object username;
      // Both keys must be present for the legacy path. A descriptor with only one of them falls
      // through to the ExchangeCalendarId check.
      if (timeline.Descriptor.TryGetValue("password", out password) && timeline.Descriptor.TryGetValue("username", out username))
      {
        // The password is stored encrypted in the descriptor and is decrypted only for this call.
        CalendarItemType[] items = LegacyApi.ExcangeCalendarService.GetCalendarItems((string) username, decryptPassword((string) password), from, to).ToArray();
        return ExchangeCalendarImporter.convertFrom365Items(getNewActivity, getNewGroup, items, from, to);
      }
      if (timeline.ExchangeCalendarId != null)
      {
        // Result blocks the calling thread until the service task completes, and a failure there
        // surfaces as an AggregateException.
        Office365CalendarItem[] office365Items = office365CalenderService.GetCalendarItems(from, to, timeline).Result;
        return ExchangeCalendarImporter.convertFrom365Items(getNewActivity, getNewGroup, office365Items, from, to);
      }
      // A timeline with neither credentials nor ExchangeCalendarId ends here. The day-view loader
      // passes this exception to its callback.
      throw new Exception("Shouldnt happen...");
    }

    private static Activity[] convertFrom365Items(
      Func<Activity> getNewActivity,
      Func<Group> getNewGroup,
      Office365CalendarItem[] items,
      DateTime from,
      DateTime to)
    {
      Group newGroup = getNewGroup();
      newGroup.DisplayName = "Exchange Calendar";
      newGroup.ImportedId = "Exchange Calendar";
      // Packs 100 into bits 16–23, 100 into bits 8–15 and 0 into the low byte, which gives
      // 6579200.
      newGroup.Color = (100 << 16) | (100 << 8) | 0;
      List<Activity> activities = new List<Activity>();
      for (int index = 0; index < items.Length; ++index)
      {
        Office365CalendarItem apoint = items[index];
        // All-day items starting before the window's date are skipped. With from at 10 March
        // 09:00, an item starting 9 March is dropped, while one starting 10 March 00:00 is kept
        // because from.Date equals its start.
        if (apoint.IsAllDay && from.Date > apoint.TimeStart.Value)
          continue;
        Activity activity = getNewActivity();
        activity.ImportedId = apoint.ItemId;
        string organiser = apoint.Organization.RFC822;
        string organiserLine = !string.IsNullOrEmpty(organiser) ? "\n" + organiser : "";
        // For example, attendees a and b give a description of the subject, the organiser on a new
        // line, a blank line, then "Required: a;b".
        string requiredLine = apoint.MailRequired != null && apoint.MailRequired.Count() > 0 ? "\n \nRequired: " + string.Join(";", apoint.MailRequired) : "";
        activity.Description = apoint.Subject + organiserLine + requiredLine;
        activity.Name = apoint.Subject;
        activity.SetGroup(newGroup);
        // An all-day item fills the whole requested window, and its times are hidden.
        if (apoint.IsAllDay)
        {
          activity.StartTime = from;
          activity.EndTime = to;
          activity.IsTimeVisible = false;
        }
        else
        {
          // Times are converted to local and clipped to the window. An item from 08:00 to 10:00 in
          // a 09:00–17:00 window becomes 09:00–10:00.
          DateTime start = apoint.TimeStart.Value.ToLocalTime();
          activity.StartTime = from > start ? from : start;
          DateTime end = apoint.TimeEnd.Value.ToLocalTime();
          activity.EndTime = to < end ? to : end;
        }
        activities.Add(activity);
      }
      return activities.ToArray();
    }

    /// <summary>
    /// Works like the other overload for the legacy service's item type. It uses Location as the
    /// second description line instead of the organiser.
    /// </summary>
    private static Activity[] convertFrom365Items(
      Func<Activity> getNewActivity,
      Func<Group> getNewGroup,
      CalendarItemType[] items,
      DateTime from,
      DateTime to)
    {
      Group newGroup = getNewGroup();
      newGroup.DisplayName = "Exchange Calendar";
      newGroup.ImportedId = "Exchange Calendar";
      newGroup.Color = (100 << 16) | (100 << 8) | 0;
      List<Activity> activities = new List<Activity>();
      for (int index = 0; index < items.Length; ++index)
      {
        CalendarItemType apoint = items[index];
        // Start is converted to local time before the comparison. The other overload compares
        // TimeStart unconverted.
        if (apoint.IsAllDayEvent && from.Date > apoint.Start.ToLocalTime())
          continue;
        Activity activity = getNewActivity();
        // The imported id comes from the legacy item's ItemId.Id.
        activity.ImportedId = apoint.ItemId.Id;
        string location = apoint.Location;
        string locationLine = !string.IsNullOrEmpty(location) ? "\n" + location : "";
        string requiredLine = apoint.RequiredAttendees != null && apoint.RequiredAttendees.Length != 0 ? "\n \nRequired: " + string.Join(";", apoint.RequiredAttendees) : "";
        activity.Description = apoint.Subject + locationLine + requiredLine;
        activity.Name = apoint.Subject;
        activity.SetGroup(newGroup);
        if (apoint.IsAllDayEvent)
        {
          activity.StartTime = from;
          activity.EndTime = to;
          activity.IsTimeVisible = false;
        }
        else
        {
          DateTime start = apoint.Start.ToLocalTime();
          activity.StartTime = from > start ? from : start;
          DateTime end = apoint.End.ToLocalTime();
          activity.EndTime = to < end ? to : end;
        }
        activities.Add(activity);
      }
      return activities.ToArray();
    }
  }
}
