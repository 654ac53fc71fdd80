/*
 * Supplies activities for an Exchange calendar timeline by turning the host's day-number range
 * into a date range and passing it, with entity factories bound to that timeline, to
 * ExchangeCalendarImporter.GetEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class ExchangeCalendarActivityFetcher : IActivityFetcher
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalenderService;
    private readonly IPasswordEncryptor passwordEncryptor;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPasswordEncryptor passwordEncryptor)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.credentials = credentials;
      this.office365CalenderService = office365CalenderService;
      this.passwordEncryptor = passwordEncryptor;
    }

    /// <summary>
    /// This is an iterator, so nothing is fetched until the caller enumerates the result. The end
    /// passed on is the day after endDate, so the last requested day is included: startDate =
    /// endDate = N asks for day N through day N+1.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
    {
      // The cast throws InvalidCastException for any timeline that is not an
      // ExchangeCalendarTimeline. The lambdas capture this timeline, so every group and activity
      // the importer creates belongs to it.
      foreach (Activity activity in ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), DateTimeHelper.FromDayNumber(startDate), DateTimeHelper.FromDayNumber(endDate + 1), this.office365CalenderService, this.passwordEncryptor.Decrypt))
          yield return activity;
    }
  }
}
