// The WCF client (XmlSerializer format) of the legacy Exchange web service, with only the members
// that ExcangeCalendarService calls: a calendar view is a FindItem request on the calendar folder.
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Finkit.ManicTime.Client.Exchange365WebService
{
    /// <summary>
    /// The two XML namespaces used by the contracts below. Request and response elements sit in
    /// Messages; folder, shape and item types sit in Types. XmlSerializer ignores an element whose
    /// namespace does not match, so the matching field stays null.
    /// </summary>
    static class ExchangeNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = ExchangeNamespaces.Messages)]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// The Action has to match the FindItem SOAP action the service expects.
        /// XmlSerializerFormat makes WCF use XmlSerializer, so the Xml* attributes on the classes
        /// below decide the wire format.
        /// </summary>
        [OperationContract(Action = ExchangeNamespaces.Messages + "/FindItem")]
        [XmlSerializerFormat]
        FindItemSoapOut FindItem(FindItemSoapIn request);
    }

    /// <summary>
    /// The caller supplies the binding and the endpoint address, so authentication and transport
    /// settings come from the caller and not from this class.
    /// </summary>
    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Sends the request through the WCF channel and blocks until the response has been read
        /// into FindItemSoapOut.
        /// </summary>
        public FindItemSoapOut FindItem(FindItemSoapIn request) => Channel.FindItem(request);

        /// <summary>The calendar items of the calendar folder in the view's range.</summary>
        public CalendarItemType[] GetCalendarView(CalendarViewType calendarView) =>
            FindItem(new FindItemSoapIn { FindItem = new FindItemType { CalendarView = calendarView } })
                .FindItemResponse.ResponseMessages[0].RootFolder.Items;
    }

    /// <summary>
    /// IsWrapped = false puts the FindItem element directly in the SOAP body, with no extra wrapper
    /// element named after the message.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemSoapIn
    {
        [MessageBodyMember(Namespace = ExchangeNamespaces.Messages), XmlElement(Namespace = ExchangeNamespaces.Messages)]
        public FindItemType FindItem;
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemSoapOut
    {
        [MessageBodyMember(Namespace = ExchangeNamespaces.Messages), XmlElement(Namespace = ExchangeNamespaces.Messages)]
        public FindItemResponseType FindItemResponse;
    }

    /// <summary>
    /// The defaults ask for a shallow search of the distinguished "calendar" folder with all
    /// properties. A caller therefore only sets CalendarView, which is all GetCalendarView does.
    /// </summary>
    [XmlType(Namespace = ExchangeNamespaces.Messages)]
    public class FindItemType
    {
        [XmlAttribute]
        public string Traversal = "Shallow";

        public ItemResponseShapeType ItemShape = new ItemResponseShapeType();

        public CalendarViewType CalendarView;

        /// <summary>
        /// The ParentFolderIds element is in the Messages namespace, but each DistinguishedFolderId
        /// inside it is in the Types namespace.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", Namespace = ExchangeNamespaces.Types)]
        public DistinguishedFolderIdType[] ParentFolderIds = { new DistinguishedFolderIdType() };
    }

    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public string BaseShape = "AllProperties";
    }

    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class DistinguishedFolderIdType
    {
        [XmlAttribute]
        public string Id = "calendar";
    }

    /// <summary>
    /// Every member is written as an XML attribute. XmlSerializer writes MaxEntriesReturned only
    /// when MaxEntriesReturnedSpecified is true, so leaving it false sends no limit at all.
    /// </summary>
    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute] public DateTime StartDate { get; set; }
        [XmlAttribute] public DateTime EndDate { get; set; }
        [XmlAttribute] public int MaxEntriesReturned { get; set; }
        [XmlIgnore] public bool MaxEntriesReturnedSpecified { get; set; }
    }

    [XmlType(Namespace = ExchangeNamespaces.Messages)]
    public class FindItemResponseType
    {
        /// <summary>
        /// Each FindItemResponseMessage element becomes one entry. GetCalendarView reads only the
        /// first one, and throws if the array is null or empty.
        /// </summary>
        [XmlArrayItem("FindItemResponseMessage")]
        public FindItemResponseMessageType[] ResponseMessages;
    }

    [XmlType(Namespace = ExchangeNamespaces.Messages)]
    public class FindItemResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only child elements named CalendarItem are read into Items. Elements with other names
        /// are not added.
        /// </summary>
        [XmlArrayItem("CalendarItem")]
        public CalendarItemType[] Items;
    }

    /// <summary>
    /// The item id is the Id attribute of the ItemId element.
    /// </summary>
    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute] public string Id { get; set; }
    }

    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }

        /// <summary>The addresses of the required attendees.</summary>
        [XmlIgnore] public string[] RequiredAttendees { get; set; }

        /// <summary>
        /// This property is only set, never read. XmlSerializer sets it from the
        /// RequiredAttendees/Attendee elements, and the setter turns that into plain addresses in
        /// RequiredAttendees. For two attendees, one without a Mailbox, the result is ["a@x",
        /// null]. The null getter means nothing is written when the item is serialized.
        /// </summary>
        [XmlArray("RequiredAttendees"), XmlArrayItem("Attendee")]
        public AttendeeType[] RequiredAttendeeMailboxes
        {
            get => null;
            set => RequiredAttendees = value?.Select(a => a.Mailbox?.EmailAddress).ToArray();
        }
    }

    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class AttendeeType
    {
        /// <summary>
        /// Mailbox may be missing, and then the attendee's address becomes null in
        /// RequiredAttendees.
        /// </summary>
        public EmailAddressType Mailbox { get; set; }
    }

    [XmlType(Namespace = ExchangeNamespaces.Types)]
    public class EmailAddressType
    {
        public string EmailAddress { get; set; }
    }
}
