using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Properties;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
            set { SetPropertyValue(nameof(GroupColor), value); }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
            set { SetPropertyValue(nameof(CalendarsToShow), value); }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
            getDefaultDisplayName)
        {
        }
    }
}
