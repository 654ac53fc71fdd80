/*
 * Fetches calendar items between two dates from an Exchange web service over SOAP, sending the
 * given username and password as HTTP Basic credentials on a transport-secured binding, and closes
 * or aborts the client depending on whether the call succeeds.
 */
using Finkit.ManicTime.Client.Exchange365WebService;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExcangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // The service's address can be pointed elsewhere with the EXCHANGE_WEB_SERVICE_ADDRESS setting.
            Uri url = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_WEB_SERVICE_ADDRESS") ?? "https://outlook.office365.com/EWS/Exchange.asmx");

            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            // Transport security means the endpoint address must use https, and the Basic
            // credentials set below are sent in the HTTP headers of that secured connection.
            basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            EndpointAddress endPoint = new EndpointAddress(url);
            ExchangeServicePortTypeClient service = new ExchangeServicePortTypeClient(basicHttpBinding, endPoint);

            service.ClientCredentials.UserName.UserName = username;
            service.ClientCredentials.UserName.Password = password;

            var calendarViewType = new CalendarViewType();
            calendarViewType.StartDate = from;
            calendarViewType.EndDate = to;
            // The view holds at most 12 entries; the Specified flag must be true or the serializer
            // leaves the limit out of the request.
            calendarViewType.MaxEntriesReturned = 12;
            calendarViewType.MaxEntriesReturnedSpecified = true;

            try
            {
                var items = service.GetCalendarView(calendarViewType);
                service.Close();
                return items;
            }
            catch
            {
                // Abort rather than Close, because closing a faulted channel can throw itself; the
                // bare throw keeps the original exception and stack.
                service.Abort();
                throw;
            }
        }
    }
}
