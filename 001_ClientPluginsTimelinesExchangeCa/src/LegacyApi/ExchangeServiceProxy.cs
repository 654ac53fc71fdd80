// The WCF client of the legacy Exchange web service, with only the members that
// ExcangeCalendarService calls.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Finkit.ManicTime.Client.Exchange365WebService
{
    [ServiceContract(Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages")]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = "http://schemas.microsoft.com/exchange/services/2006/messages/GetCalendarView")]
        CalendarItemType[] GetCalendarView(CalendarViewType calendarView);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public CalendarItemType[] GetCalendarView(CalendarViewType calendarView) => Channel.GetCalendarView(calendarView);
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public class CalendarViewType
    {
        [DataMember] public DateTime StartDate { get; set; }
        [DataMember] public DateTime EndDate { get; set; }
        [DataMember] public int MaxEntriesReturned { get; set; }
        [DataMember] public bool MaxEntriesReturnedSpecified { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public class ItemIdType
    {
        [DataMember] public string Id { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public class CalendarItemType
    {
        [DataMember] public ItemIdType ItemId { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public string Location { get; set; }
        [DataMember] public string[] RequiredAttendees { get; set; }
        [DataMember] public bool IsAllDayEvent { get; set; }
        [DataMember] public DateTime Start { get; set; }
        [DataMember] public DateTime End { get; set; }
    }
}
