/*
 * Keeps this timeline's group color, list of calendars to show and account name in the inherited
 * Settings store. Each property reads through GetPropertyValueOrDefault and writes through
 * Settings.SetValue, using the property's own name as the key.
 */
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Properties;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            // Because nameof supplies the key, renaming a property changes the key its value is
            // stored under.
            get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
            set { Settings.SetValue(nameof(GroupColor), value); }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
            set { Settings.SetValue(nameof(CalendarsToShow), value); }
        }

        /// <summary>The Google account whose calendars the timeline shows.</summary>
        public string UserName
        {
            get { return GetPropertyValueOrDefault<string>(nameof(UserName)); }
            set { Settings.SetValue(nameof(UserName), value); }
        }

        /// <summary>
        /// Adds no setup of its own; all arguments go straight to the base Timeline.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
            getDefaultDisplayName)
        {
        }
    }
}
