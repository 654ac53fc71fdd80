/*
 * Holds an Outlook calendar timeline's settings in the base timeline's Settings store. These are
 * the list of calendars to import, whether to group by category, and a legacy string. It also
 * defines the per-calendar record. Getters that find no stored value write a default back before
 * returning it.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
  using System;
  using System.Collections.Generic;

  using Finkit.ManicTime.Client.ActivityTimelines;
  using Finkit.ManicTime.Common;
  using Finkit.ManicTime.Plugins;
  using Finkit.ManicTime.Plugins.Timelines;
  using Finkit.ManicTime.Shared;

  public class OutlookCalendarTimeline : Timeline
  {
    public List<OutlookCalendar> OutlookCalendars
    {
      get
      {
        // A missing list is replaced by an empty one, which is stored and then returned.
        var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(Properties.Calendars);
        if (outlookCalendars == null)
        {
          outlookCalendars = new List<OutlookCalendar>();
          this.OutlookCalendars = outlookCalendars;
        }

        return outlookCalendars;
      }

      set
      {
        this.Settings.SetValue(Properties.Calendars, value);
      }
    }

    public bool UseCategories
    {
      get
      {
        // A missing flag defaults to true, so category grouping is on until turned off, and the
        // default is stored.
        var useCategories = GetPropertyValueOrDefault<bool?>(Properties.UseCategories);
        if (useCategories == null)
        {
          useCategories = true;
          this.UseCategories = true;
        }

        return useCategories.Value;
      }

      set
      {
        this.Settings.SetValue(Properties.UseCategories, value);
      }
    }

    /// <summary>The legacy list of calendar names, cleared once the calendars are stored as a list.</summary>
    public string Calendars
    {
      get { return GetPropertyValueOrDefault<string>(nameof(Calendars)); }
      set { this.Settings.SetValue(nameof(Calendars), value); }
    }

    public static class Properties
    {
      public const string Calendars = "OutlookCalendars";

      public const string UseCategories = "UseCategories";
    }

    public OutlookCalendarTimeline(
      TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
      : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
  }

  /// <summary>
  /// One calendar to import. A null OutlookCalendarId makes the importer read the default calendar
  /// folder, and Color becomes that calendar's group color.
  /// </summary>
  public class OutlookCalendar
  {
    public string Name { get; set; }

    public int Color { get; set; }

    public string OutlookCalendarId { get; set; }
  }
}
