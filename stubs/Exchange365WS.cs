// Stand-in for the Exchange web service client (Exchange365WS) and its server: the client types that
// the plug-in calls, answering from the accounts and calendar items of exchange.json in the
// stand-in data folder: {"accounts":[{"user","password","items":[{"id","subject","location",
// "categories":[..],"start","end","allDay"}]}]}.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using StandIn;

namespace Exchange365WS
{
    public enum DistinguishedFolderIdNameType { calendar }
    public enum DefaultShapeNamesType { Default }
    public enum ItemQueryTraversalType { Shallow }
    public enum DateTimePrecisionType { Seconds }
    public enum ResponseClassType { Success, Error }
    public enum ResponseCodeType { NoError, ErrorAccessDenied, ErrorNonExistentMailbox }

    public abstract class BaseFolderIdType { }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
        public object Item { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
    }

    public class FindItemRequest
    {
        public FindItemRequest(object exchangeImpersonation, object managementRole, object requestServerVersion, object timeZoneContext,
            DateTimePrecisionType dateTimePrecision, object serverVersionInfo, FindItemType findItem)
        {
            FindItem = findItem;
        }

        public FindItemType FindItem { get; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public string Location { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public ResponseCodeType ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class ExchangeServicePortTypeClient
    {
        /// <summary>
        /// This stub ignores the binding and the address and sends nothing over the network,
        /// whereas a WCF client sends its calls to that endpoint over that binding.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        {
        }

        public ClientCredentials ClientCredentials { get; } = new();

        /// <summary>Refuses a wrong user or password; else the calendar items that overlap the view, at most MaxEntriesReturned.</summary>
        public FindItemResponse FindItem(FindItemRequest request)
        {
            var account = StandInData.Read<ExchangeData>("exchange.json").Accounts
                .FirstOrDefault(a => string.Equals(a.User, ClientCredentials.UserName.UserName, StringComparison.OrdinalIgnoreCase));
            // A wrong user or password gives an error response message in this stub, whereas
            // Exchange Web Services refuses such a request with HTTP 401 and the WCF client then
            // throws.
            if (account == null || account.Password != ClientCredentials.UserName.Password)
                return Answer(new FindItemResponseMessageType
                {
                    ResponseClass = ResponseClassType.Error,
                    ResponseCode = account == null ? ResponseCodeType.ErrorNonExistentMailbox : ResponseCodeType.ErrorAccessDenied,
                    MessageText = "The user name or password is not accepted."
                });

            var view = (CalendarViewType)request.FindItem.Item;
            var items = account.Items
                .Where(i => StandInData.Overlaps(i.Start, i.End, view.StartDate, view.EndDate))
                .OrderBy(i => i.Start)
                .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
                .Select(i => new CalendarItemType
                {
                    ItemId = new ItemIdType { Id = i.Id },
                    Subject = i.Subject,
                    Location = i.Location,
                    Categories = i.Categories,
                    Start = DateTime.SpecifyKind(i.Start, DateTimeKind.Local).ToUniversalTime(),
                    End = DateTime.SpecifyKind(i.End, DateTimeKind.Local).ToUniversalTime(),
                    IsAllDayEvent = i.AllDay
                })
                .ToArray<ItemType>();
            return Answer(new FindItemResponseMessageType
            {
                ResponseClass = ResponseClassType.Success,
                ResponseCode = ResponseCodeType.NoError,
                RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
            });
        }

        private static FindItemResponse Answer(ResponseMessageType message) => new()
        {
            FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } }
        };

        private class ExchangeData
        {
            public List<ExchangeAccount> Accounts { get; set; } = new();
        }

        private class ExchangeAccount
        {
            public string User { get; set; }
            public string Password { get; set; }
            public List<StandInEvent> Items { get; set; } = new();
        }
    }
}
