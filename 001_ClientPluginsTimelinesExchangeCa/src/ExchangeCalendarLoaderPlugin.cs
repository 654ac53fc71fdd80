/*
 * Registers the calendar source with the host while the plugin is being constructed. It adds the
 * Office 365 service singletons, a timeline type with its timeline and entity factories, the
 * day-view loader, a source editor, an application setup entry and an activity fetcher. All of
 * these are keyed by the same type-name string, which keeps the source type, the timeline factory
 * and the entity factory lined up.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Client.Views;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        private readonly ITranslator translator;
        private const string ExchangeCalendarName = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            this.translator = translator;

            // The display name is a lambda, so the translation is looked up each time the name is
            // asked for, not once here.
            var exchangeCalendarTimelineType = new TimelineType(pluginContext.PluginName, ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => this.translator.Translate(ExchangeCalendarName));

            serviceRegistry.RegisterInstance<Office365Authentication>();
            serviceRegistry.RegisterInstance<Office365Credentials>();
            serviceRegistry.RegisterInstance<Office365CalendarService>();

            timelineTypeRegistry.RegisterTimelineType(exchangeCalendarTimelineType);

            // Each call creates a new timeline, and its default display name ignores the timeline
            // passed in and returns fixed text.
            timelineTypeRegistry.RegisterTimelineFactory("ManicTime/ExchangeCalendar", () => new ExchangeCalendarTimeline(exchangeCalendarTimelineType, "ManicTime/ExchangeCalendar", "Exchange Calendar",
                timeline => "EXCHANGE CALENDAR TIMELINE"));
            // Entities of this timeline type are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            // The loader is built once here and handed to the source-type registration below.
            var activityLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,() => this.translator.Translate("ManicTime.Plugin.ExchangeCalendar.Name")),
                activityLoader);

            // GetInstance is passed as a delegate, so the editor view model is resolved only when
            // the delegate is invoked.
            sourceTypeRegistry.RegisterSourceEditor(ExchangeCalendarLoaderPluginConstants.SourceTypeName, serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>);
            // The setup entry requires the basic feature level and links the online help topic for
            // adding this timeline.
            sourceTypeRegistry.RegisterApplicationSetup(
              new ApplicationSetup(
                new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                  () => this.translator.Translate("ManicTime.Plugin.ExchangeCalendar.Name"), Desktop.ApplicationFeatures.BasicFeatureLevel)
                .OnlineHelp(WebTopics.HelpAddExchangeTimeline, "web_topics/help_add_exchange_timeline.htm"),
                () => this.translator.Translate("[ManicTime] Track Exchange Calendar")));

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, objectBuilder.Build<ExchangeCalendarActivityFetcher>());
        }
    }
}
