using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Exchange365WebService;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Shared.Storage.Descriptor;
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
      if (((CredentialsDescriptor) timeline).Descriptor.TryGetValue("password", out password) && ((CredentialsDescriptor) timeline).Descriptor.TryGetValue("username", out username))
      {
        CalendarItemType[] items = LegacyApi.ExcangeCalendarService.GetCalendarItems((string) username, decryptPassword((string) password), from, to).ToArray();
        return ExchangeCalendarImporter.convertFrom365Items(getNewActivity, getNewGroup, items, from, to);
      }
      if (timeline.ExchangeCalendarId != null)
      {
        Office365CalendarItem[] office365CalenderService1 = office365CalenderService.GetCalendarItems(from, to, timeline).Result;
        return ExchangeCalendarImporter.convertFrom365Items(getNewActivity, getNewGroup, office365CalenderService1, from, to);
      }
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
      newGroup.Color = (100 << 16) | (100 << 8) | 0;
      List<Activity> tempAct = new List<Activity>();
      for (int index = 0; index < items.Length; ++index)
      {
        Office365CalendarItem apoint = items[index];
        if (apoint.IsAllDay && from.Date > apoint.TimeStart.Value)
          continue;
        Activity instance = getNewActivity();
        instance.ImportedId = apoint.ItemId;
        string organiser = apoint.Organization.RFC822;
        string str1 = !string.IsNullOrEmpty(organiser) ? "\n" + organiser : "";
        string str2 = apoint.MailRequired != null && apoint.MailRequired.Count() > 0 ? "\n \nRequired: " + string.Join(";", apoint.MailRequired) : "";
        instance.Description = apoint.Subject + str1 + str2;
        instance.Name = apoint.Subject;
        instance.SetGroup(newGroup);
        if (apoint.IsAllDay)
        {
          instance.StartTime = from;
          instance.EndTime = to;
          instance.IsTimeVisible = false;
        }
        else
        {
          DateTime local = apoint.TimeStart.Value.ToLocalTime();
          instance.StartTime = from > local ? from : local;
          DateTime to1 = apoint.TimeEnd.Value.ToLocalTime();
          instance.EndTime = to < to1 ? to : to1;
        }
        tempAct.Add(instance);
      }
      return tempAct.ToArray();
    }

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
      List<Activity> tempAct = new List<Activity>();
      for (int index = 0; index < items.Length; ++index)
      {
        CalendarItemType apoint = items[index];
        if (apoint.IsAllDayEvent && from.Date > apoint.Start.ToLocalTime())
          continue;
        Activity instance = getNewActivity();
        instance.ImportedId = apoint.ItemId.Id;
        string location = apoint.Location;
        string str1 = !string.IsNullOrEmpty(location) ? "\n" + location : "";
        string str2 = apoint.RequiredAttendees != null && apoint.RequiredAttendees.Length != 0 ? "\n \nRequired: " + string.Join(";", apoint.RequiredAttendees) : "";
        instance.Description = apoint.Subject + str1 + str2;
        instance.Name = apoint.Subject;
        instance.SetGroup(newGroup);
        if (apoint.IsAllDayEvent)
        {
          instance.StartTime = from;
          instance.EndTime = to;
          instance.IsTimeVisible = false;
        }
        else
        {
          DateTime local1 = apoint.Start.ToLocalTime();
          instance.StartTime = from > local1 ? from : local1;
          DateTime to1 = apoint.End.ToLocalTime();
          instance.EndTime = to < to1 ? to : to1;
        }
        tempAct.Add(instance);
      }
      return tempAct.ToArray();
    }
  }
}
