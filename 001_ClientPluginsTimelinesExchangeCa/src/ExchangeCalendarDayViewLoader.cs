/*
 * Loads day-view data for a set of Exchange calendar timelines on a background task. It fetches
 * each timeline's events in turn through ExchangeCalendarImporter.GetEvents and reports the
 * outcome through the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class ExchangeCalendarDayViewLoader : IDayViewLoader
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalenderService;
    private readonly IPasswordEncryptor passwordEncryptor;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPasswordEncryptor passwordEncryptor)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.credentials = credentials;
      this.office365CalenderService = office365CalenderService;
      this.passwordEncryptor = passwordEncryptor;
    }

    /// <summary>
    /// Returns at once, and onLoadComplete runs later on a thread-pool thread. It is called once,
    /// either with a result per timeline and a null exception, or with all-null results and the
    /// exception.
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      Task.Run(() =>
      {
        try
        {
          // Seeding every key with null means a timeline whose fetch has not finished has a null
          // entry rather than a missing key.
          Dictionary<Timeline, DayViewLoadResult> viewLoadResult = timelinesWithTimestamps.Keys.ToDictionary(x => x, x => (DayViewLoadResult) null);
          // Timelines are fetched one after another. The first exception stops the loop, and any
          // results already gathered are not passed on.
          foreach (Timeline key in timelinesWithTimestamps.Keys)
          {
            Activity[] events = ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline) key, () => this.timelineEntityFactory.Create<Group>(key), () => this.timelineEntityFactory.Create<Activity>(key), fromLocalTime, toLocalTime, this.office365CalenderService, this.passwordEncryptor.Decrypt);
            // Each timeline gets its events, an empty folder array and null for the third
            // argument.
            viewLoadResult[key] = new DayViewLoadResult(events, new Folder[0], null);
          }
          onLoadComplete(viewLoadResult, null);
        }
        catch (Exception ex)
        {
          // This builds a new all-null dictionary, so a partial result never reaches the callback.
          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(x => x, x => (DayViewLoadResult) null), ex);
        }
      });
    }
  }
}
