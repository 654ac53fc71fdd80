/*
 * Wires the Google Calendar timeline into the host, all inside the plugin constructor. It creates
 * one service pointed at the plugin folder and registers it along with the importer. It then
 * registers a timeline type and its factories, and a source type with its day view loader, wizard
 * editor, descriptor and activity fetcher. The timeline factories and every source registration
 * use the same SourceTypeName key.
 */
using System;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            var service = new GoogleCalendarService(pluginContext.PluginDirectory);

            // Registers the single service instance built above, whose token folder sits inside
            // the plugin directory.
            serviceRegistry.RegisterInstance(service);
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();

            var dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();
            var timelineType = new TimelineType(pluginContext.PluginId, SourceTypeName, () => translator.Translate("flvn_mt_google_calendar"))
                .WithIsPreferred(true);
            timelineTypeRegistry.RegisterTimelineType(timelineType);

            timelineTypeRegistry.RegisterTimelineFactory(
                SourceTypeName, () => new GoogleCalendarTimeline(timelineType, SourceTypeName, "GoogleCalendar", t => t.Source.Key.ToLowerInvariant()));

            timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName,
                () => new SingleGroupActivity(null));

            sourceTypeRegistry.RegisterSourceType(SourceTypeName, dayViewLoader);
            // The editor is passed as a method group and is not called here, so the view model is
            // resolved only when the registry invokes it.
            sourceTypeRegistry.RegisterSourceEditor(SourceTypeName, serviceLocator.GetInstance<Wizard.AddGoogleCalendarTimelineViewModel>);
            // A second registration under the same name adds the descriptor. Its title and
            // description delegates translate their text each time they run.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.Translate("flvn_mt_google_calendar"), 59)
                    .AddHelpWebTopic(WebTopics.HelpAddGoogleTimeline)
                    .WithIcon("T:Text")
                    .AddDescription(() => translator.Translate("flvn_mt_google_calendar_desc")));
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName,
                objectBuilder.Build<GoogleCalendarActivityFetcher>());
        }

        /// <summary>
        /// Both constants hold the same string; every registration above uses SourceTypeName.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        private const string PluginName = "ManicTime.Plugin.GoogleCalendar.Name";
    }
}
