/*
 * ExchangeServicePortTypeClient sends one SOAP FindItem call over the WCF channel that ClientBase
 * builds from the binding and address it is given. The request is an unwrapped message:
 * DateTimePrecision travels as a header in the types namespace, and FindItemType is the body root,
 * carrying the item shape, a CalendarView window, the parent folders and the traversal. Because
 * the contract uses XmlSerializerFormat, the XmlSerializer attributes on these classes decide
 * every element name, namespace and attribute. The answer is read down the chain FindItemResponse,
 * FindItemResponseType, ResponseMessages, FindItemResponseMessageType, RootFolder and Items to the
 * CalendarItemType entries.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The Exchange Web Services client, normally generated from the service description: only the
// FindItem exchange that ExchangeCalendarService sends, and the parts of its answer that are read.
namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.Exchange365WS
{
    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = EwsNamespaces.Messages)]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" accepts a reply whatever its action header says, and SupportFaults lets
        /// the XmlSerializer also read the details of SOAP faults.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Each call goes through ClientBase's Channel, which is built from the binding and address
        /// passed to the constructor.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Because the message is not wrapped, the body holds the FindItem element itself rather than a
    /// wrapper named after the operation.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        /// <summary>
        /// Goes into the SOAP header in the types namespace, not into the body.
        /// </summary>
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>The impersonation, security context, culture, server version and time zone headers are not sent.</summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion,
            DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// C# forbids a member named like its enclosing type, so the field is FindItemResponse1 and
        /// Name restores the element name the server sends.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// Only CalendarViewType is mapped, so the value is written as a CalendarView element;
        /// another BasePagingType subclass has no element name here.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public BasePagingType Item;

        /// <summary>
        /// Written as a ParentFolderIds element whose children are DistinguishedFolderId elements
        /// in the types namespace; IsNullable false leaves null entries out instead of writing them
        /// as nil.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;

        /// <summary>
        /// Always written, since there is no TraversalSpecified flag; if left unset, it is Shallow,
        /// the first enum value.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    [XmlInclude(typeof(CalendarViewType))]
    public abstract class BasePagingType
    {
        /// <summary>
        /// Written only when MaxEntriesReturnedSpecified is true, by the XmlSerializer's Specified
        /// convention: with 50 here and the flag false, the attribute is left out.
        /// </summary>
        [XmlAttribute]
        public int MaxEntriesReturned;

        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML; it only decides whether
        /// MaxEntriesReturned is written.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType : BasePagingType
    {
        /// <summary>
        /// Written as an xs:dateTime whose zone part follows the DateTime's Kind: a Utc value ends
        /// in Z, a Local one carries its offset, and an Unspecified one carries none.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// XML enum values use the member names exactly as written, so the lower-case name is what
        /// the server receives.
        /// </summary>
        calendar,
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties,
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated,
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds,
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Each FindItemResponseMessage element becomes a FindItemResponseMessageType; the
        /// XmlSerializer skips elements with other names, so no other message kinds are read.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        /// <summary>
        /// On a failed lookup these carry the server's error code and text, while ResponseClass
        /// says Success, Warning or Error.
        /// </summary>
        public string MessageText;
        public string ResponseCode;

        /// <summary>
        /// A reply without this attribute leaves it at Success, the enum's zero value.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error,
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only an Items element is mapped onto this object field, as ArrayOfRealItemsType; any
        /// other content of RootFolder leaves it null, so readers must cast and check.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem children are read; other item kinds inside Items are skipped.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public CalendarItemType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType
    {
        public ItemIdType ItemId;
        public string Subject;

        /// <summary>
        /// Read from a Categories element with one String child per category.
        /// </summary>
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories;

        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string Location;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string ChangeKey;
    }
}
