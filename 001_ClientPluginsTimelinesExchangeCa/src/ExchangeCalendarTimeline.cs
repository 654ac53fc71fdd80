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
            set { SetPropertyValue("color", value); }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>("accessToken"); }
            set { SetPropertyValue("accessToken", value); }
        }

        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>("serializedTokenCache"); }
            set { SetPropertyValue("serializedTokenCache", value); }
        }

        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>("validUntilUtc"); }
            set { SetPropertyValue("validUntilUtc", value); }
        }

        public string Authority
        {
            get { return GetPropertyValueOrDefault<string>("authority"); }
            set { SetPropertyValue("authority", value); }
        }

        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>("exchangeCalendarId"); }
            set { SetPropertyValue("exchangeCalendarId", value); }
        }

        public ExchangeCalendarTimeline(TimelineType timelineType, String typeName, String genericTypeName, Func<Timeline, String> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
