/*
 * Reads calendar events from an Exchange mailbox over Exchange Web Services (SOAP).
 * GetCalendarItems builds a WCF client that uses HTTPS with basic user name and password
 * credentials, plus a calendar view bounded by the requested range. It passes both to
 * GetCalendarEvents, which wraps the view in a FindItem request on the calendar folder, checks the
 * first response message and casts the returned items. Nothing is shared between calls, because
 * each call builds its own client.
 */
using Exchange365WS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    ///    Provides Exchange Calendar items. (Uses Exchange web service)
    /// </summary>
    public class ExchangeCalendarService
    {
        /// <summary>
        ///    Extracts all calendar events from the users exchange calendar.
        /// </summary>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password,
            DateTime from, DateTime to)
        {
            var url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
            var binding = new BasicHttpBinding();
            // Transport mode carries the credentials in the HTTP header over the TLS connection,
            // and the Basic type makes WCF send the user name and password assigned below.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var endpointAddress = new EndpointAddress(url);
            var client = new ExchangeServicePortTypeClient(binding, endpointAddress);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            // A calendar view returns the occurrences that fall between StartDate and EndDate,
            // capped at 500 entries; the Specified flag is needed or the serializer leaves the cap
            // out of the request.
            var cal = new CalendarViewType()
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 500,
                MaxEntriesReturnedSpecified = true
            };

            return GetCalendarEvents(client, cal);
        }

        /// <summary>
        /// Builds a FindItem request for the mailbox's calendar folder, sends it synchronously and
        /// returns the found items, an empty array when none, or throws when the service reports a
        /// failure.
        /// </summary>
        private static IEnumerable<CalendarItemType> GetCalendarEvents(ExchangeServicePortTypeClient client,
            CalendarViewType calendar)
        {
            var request = new FindItemType
            {
                ParentFolderIds = new BaseFolderIdType[]
                {
                    new DistinguishedFolderIdType()
                }
            };

            ((DistinguishedFolderIdType)request.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            // The Default base shape returns a standard property set for each item rather than
            // every property.
            request.ItemShape = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.Default
            };

            request.Item = calendar;
            // Shallow traversal searches only items directly in the calendar folder.
            request.Traversal = ItemQueryTraversalType.Shallow;

            // The null arguments leave the optional SOAP headers unset; only the date-time
            // precision and the request body are supplied.
            var response = client.FindItem(new FindItemRequest(null, null, null, null,
                DateTimePrecisionType.Seconds, null, request));

            // The request names one folder, so only the first response message is inspected.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass !=
                ResponseClassType.Success)
            {
                throw new Exception(
                    $"Error FindItem: {response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode} Message: {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
            }

            var items = (ArrayOfRealItemsType)((FindItemResponseMessageType)response
                .FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            // A range with no events gives null Items, which becomes an empty array so callers can
            // still enumerate it.
            if (items.Items == null)
                return new CalendarItemType[0];

            // Cast is lazy, so a non-calendar item would throw only when the result is enumerated.
            return items.Items.Cast<CalendarItemType>();
        }
    }
}
