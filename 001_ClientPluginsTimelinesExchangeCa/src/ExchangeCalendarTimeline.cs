/*
 * Timeline subclass that keeps its properties in the timeline's Settings under fixed camelCase
 * keys. It stores the display color, the signed-in token state and the chosen calendar id. Reads
 * go through GetPropertyValueOrDefault and writes through Settings.SetValue, so a getter and its
 * setter must use the same key string.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get { return GetPropertyValueOrDefault<int>("color"); }
            set { Settings.SetValue("color", value); }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>("accessToken"); }
            set { Settings.SetValue("accessToken", value); }
        }

        /// <summary>
        /// The token cache contents are held as an int array under the serializedTokenCache key.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>("serializedTokenCache"); }
            set { Settings.SetValue("serializedTokenCache", value); }
        }

        /// <summary>
        /// The expiry is kept as a string rather than a DateTime, so callers parse and format it
        /// themselves.
        /// </summary>
        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>("validUntilUtc"); }
            set { Settings.SetValue("validUntilUtc", value); }
        }

        public string Authority
        {
            get { return GetPropertyValueOrDefault<string>("authority"); }
            set { Settings.SetValue("authority", value); }
        }

        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>("exchangeCalendarId"); }
            set { Settings.SetValue("exchangeCalendarId", value); }
        }

        /// <summary>
        /// Adds no state of its own, and every argument goes straight to the base Timeline.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, String typeName, String genericTypeName, Func<Timeline, String> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
