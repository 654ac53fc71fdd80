/*
 * Registers the Outlook calendar timeline with the host when the plugin is constructed. It adds a
 * read-only timeline type, then factories for the timeline and its entities, a source loader, a
 * source editor, a source type entry and an activity fetcher. All of these are keyed by
 * TimelineTypeName. Display names are passed as lambdas, so the translation is looked up each time
 * a name is needed.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
  using ClientPlugins.Timelines.OutlookCalendar.Wizard;

  using Finkit.ManicTime.Client;
  using Finkit.ManicTime.Client.ActivityTimelines;
  using Finkit.ManicTime.Client.Views;
  using Finkit.ManicTime.Common;
  using Finkit.ManicTime.Plugins;
  using Finkit.ManicTime.Plugins.Activities;
  using Finkit.ManicTime.Plugins.Timelines;
  using Finkit.ManicTime.Shared;
  using Finkit.ManicTime.Shared.Ioc;
  using Finkit.ManicTime.Shared.ObjectBuilding;
  using Finkit.ManicTime.Shared.Plugins;
  using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

  [Plugin]
  public class OutlookCalendarLoaderPlugin
  {
    /// <summary>
    /// Kept for the display-name lambdas, which run after the constructor returns.
    /// </summary>
    private readonly ITranslator translator;

    private const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// Holds the same value as TimelineTypeName; the registrations below use only TimelineTypeName.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarLoaderPlugin(
      IServiceLocator serviceLocator,
      ITranslator translator,
      ITimelineTypeRegistry timelineTypeRegistry,
      ISourceTypeRegistry sourceTypeRegistry,
      IObjectBuilder objectBuilder,
      PluginContext pluginContext)
    {
      this.translator = translator;

      // Built once; the same loader instance serves every timeline of this type.
      var timelineEntityLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();

      var timelineType = new TimelineType(
                           pluginContext.PluginName,
                           TimelineTypeName,
                           () => this.translator.Translate(PluginNameKey))
                           .SetReadOnly(true);

      timelineTypeRegistry.RegisterTimelineType(timelineType);

      // Each call creates a fresh timeline whose default display name is the translated name of
      // its type.
      timelineTypeRegistry.RegisterTimelineFactory(
        TimelineTypeName, () => new OutlookCalendarTimeline(
                            timelineType,
                            TimelineTypeName,
                            nameof(OutlookCalendarTimeline),
                            timeline => timeline.TimelineType.GetDisplayName()));
      
      timelineTypeRegistry.RegisterTimelineEntityFactory(
        TimelineTypeName, () => new SingleGroupActivity(null));

      sourceTypeRegistry.RegisterSourceType(
        TimelineTypeName, timelineEntityLoader);

      // A method group is passed, so a new editor view model is resolved from the service locator
      // each time one is requested.
      sourceTypeRegistry.RegisterSourceEditor(
        TimelineTypeName, serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);

      sourceTypeRegistry.RegisterSourceType(new SourceType(
                                              TimelineTypeName,
                                              () => this.translator.Translate(PluginNameKey),
                                              4)
                                              .AddHelpWebTopic(WebTopics.HelpAddOutlookTimeline)
                                              .AddButtonTitle("ManicTime.Plugins.ActivityLoader.CreateButtonTitle")
                                              .AddDescription(() => translator.Translate("ManicTime.Plugins.ActivityLoader.SourceText")));

      sourceTypeRegistry.RegisterActivityFetcher(
        TimelineTypeName, objectBuilder.Build<OutlookCalendarActivityFetcher>());
    }
  }
}
