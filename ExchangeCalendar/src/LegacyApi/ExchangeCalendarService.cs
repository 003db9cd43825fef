/*
 * Fetches one mailbox's calendar items for a date window from Exchange Web Services through a
 * generated SOAP client. The public method builds an HTTPS binding with Basic credentials and a
 * calendar view capped at 128 entries. It passes both to a private overload, which sends a single
 * shallow FindItem on the calendar folder. That overload throws unless the first response message
 * reports success, and otherwise returns the items cast to calendar items, or an empty array when
 * none come back.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.Exchange365WS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        /// <summary>Environment variable that points the legacy account at another Exchange Web Services address.</summary>
        public const string AddressSetting = "EXCHANGE_WEB_SERVICES_ADDRESS";

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // One endpoint, Office 365's unless the setting names another; the binding below sends
            // credentials with Basic auth, so the service must still accept that scheme for this
            // call to succeed.
            Uri _url = new Uri(Environment.GetEnvironmentVariable(AddressSetting) ?? "https://outlook.office365.com/EWS/Exchange.asmx");
            BasicHttpBinding _bind = new BasicHttpBinding();
            // Transport security runs the call over TLS, so the configured address must use https
            // or the binding rejects it.
            _bind.Security.Mode = BasicHttpSecurityMode.Transport;
            _bind.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            EndpointAddress _endPoint = new EndpointAddress(_url);
            ExchangeServicePortTypeClient _proxy = new ExchangeServicePortTypeClient(_bind, _endPoint);
            _proxy.ClientCredentials.UserName.UserName = username;
            _proxy.ClientCredentials.UserName.Password = password;
            var view = new CalendarViewType()
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 128,
                MaxEntriesReturnedSpecified = true
            };

            return GetCalendarItems(_proxy, view);
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient _proxy, CalendarViewType _calendarView)
        {
            FindItemType _request = new FindItemType();

            _request.ItemShape = new ItemResponseShapeType()
            {
                BaseShape = DefaultShapeNamesType.AllProperties
            };
            // The search covers only the well-known calendar folder, addressed by name rather than
            // by a mailbox-specific folder id.
            _request.ParentFolderIds = new DistinguishedFolderIdType[1];
            _request.ParentFolderIds[0] = new DistinguishedFolderIdType();
            ((DistinguishedFolderIdType)_request.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

            _request.Traversal = ItemQueryTraversalType.Shallow;
            _request.Item = _calendarView;

            FindItemResponse findItemResponse = _proxy.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, _request));

            // The request names one folder, so only the first response message is checked and its
            // code and text become the exception message.
            if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format("{0}: {1}", findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText));

            var items = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            // A successful response with no matching items leaves this array null, hence the empty
            // result.
            if (items.Items == null)
                return new CalendarItemType[0];

            // The cast is deferred, so an item that is not a calendar item fails only when the
            // caller enumerates the sequence.
            return items.Items.Cast<CalendarItemType>();
        }
    }
}
