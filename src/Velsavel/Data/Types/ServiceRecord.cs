/*
 * A service job tied to a company, network, station and assigned user, tracked through discovered,
 * planned and completed times, a status string and a service type code. Service details and order
 * details are kept as JSON text in ServiceData and OrderData through generic set and get pairs.
 * Static converters map numeric order-line states and incident or order status words onto the
 * STATUS_ constants. The Metadata properties carry display names that are excluded from the table.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class ServiceRecord : StoredPreferencesManagementTable
    {
        [Index, SQLite.Indexed, References(typeof(CompanyProfile))]
        public int? CompanyId { get; set; }

        [Index, SQLite.Indexed, References(typeof(NetworkProfile))]
        public int? NetworkId { get; set; }

        [Index, SQLite.Indexed, References(typeof(StationProfile))]
        public int? StationId { get; set; }

        [References(typeof(UserProfile))]
        public int? AssignedUserId { get; set; }
        public DateTime? DiscoveredTime { get; set; }
        public DateTime? PlannedTime { get; set; }
        public DateTime? CompletedTime { get; set; }
        public string CompletedBy { get; set; }
        
        /// <summary>
        /// Plain int; ServicePriority below numbers Normal 0, Important 1 and Critical 2 by
        /// default.
        /// </summary>
        public int Priority { get; set; }

        [StringLength(50)]
        public string UID { get; set; }

        /// <summary>
        /// Capped at 15 characters; the longest constant, "PendingComplete", is exactly 15.
        /// </summary>
        [StringLength(15), Index, SQLite.Indexed]
        public string Status { get; set; }
        public const string STATUS_INPROGRESS = "InProgress";
        public const string STATUS_WAITING_INVOICE = "Invoicing";
        public const string STATUS_COMPLETE = "Complete";
        public const string STATUS_REVIEW = "PendingComplete";
        public const string STATUS_INFOREQUIRED = "InfoRequired";
        public const string STATUS_WAITING = "Pending";
        public const string STATUS_DECLINED = "Declined";

        /// <summary>
        /// Capped at 10 characters; the longest TYPE_ value, "WARRANTY", has 8.
        /// </summary>
        [StringLength(10)]
        public string ServiceType { get; set; }

        public const string TYPE_SERVICE = "SERVICE";
        public const string TYPE_WARRANTY = "WARRANTY";
        public const string TYPE_INSTALL = "INSTALL";
        public const string TYPE_TRAINING = "TRAIN";
        public const string TYPE_PRODUCT = "PRODUCT";
        
        public string Description { get; set; }
        public string Notes { get; set; }

        public string ServiceData { get; set; }

        public string OrderData { get; set; }

        /// <summary>
        /// Overwrites ServiceData with the JSON of value; unlike SetPreferences no type name is
        /// recorded, so readers must pass a matching T.
        /// </summary>
        public void SetServiceData<T>(T value)
        {
            var str = ServiceStack.Text.JsonSerializer.SerializeToString<T>(value);
            ServiceData = str;
        }
        public T GetServiceData<T>()
        {
            // Blank text returns default(T), null for reference types, without calling the
            // deserializer.
            if (string.IsNullOrWhiteSpace(ServiceData)) return default(T);
            var items = ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(ServiceData);
            // A null deserialization result is also reported as default(T).
            if (items == null) return default(T);
            return items;
        }
        /// <summary>
        /// Same JSON round trip as the service data pair, but on OrderData.
        /// </summary>
        public void SetOrderData<T>(T value)
        {
            var str = ServiceStack.Text.JsonSerializer.SerializeToString<T>(value);
            OrderData = str;
        }
        public T GetOrderData<T>()
        {
            if (string.IsNullOrWhiteSpace(OrderData)) return default(T);
            var items = ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(OrderData);
            if (items == null) return default(T);
            return items;
        }

        /// <summary>
        /// Converts a simple integer status value into one of the STATUS_XX strings
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static string ConvertOrderLineTagState(int? state)
        {
            // e.g. 0 gives Complete and 3 gives Pending; null or any value outside 0 to 4 gives an
            // empty string, and no number maps to Invoicing or Declined.
            if (state.HasValue)
            {
                switch (state.Value)
                {
                    case 0: return STATUS_COMPLETE;
                    case 1: return STATUS_REVIEW;
                    case 2: return STATUS_INPROGRESS;
                    case 3: return STATUS_WAITING;
                    case 4: return STATUS_INFOREQUIRED;
                    default: return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Converts an incident status to a service record status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static string ConvertIncidentStatus(string status)
        {
            // Blank input counts as complete; only "Resolved" and "In Progress" match,
            // case-sensitively, and anything else returns an empty string.
            if (string.IsNullOrWhiteSpace(status)) return STATUS_COMPLETE;
            if (status == "Resolved") return STATUS_COMPLETE;
            if (status == "In Progress") return STATUS_INPROGRESS;
            return "";
        }
        public static string ConvertOrderStatus(string status)
        {
            // Blank gives Complete, "Invoice" gives Invoicing, "In Progress" and "Waiting" map to
            // their states, and any other text returns an empty string.
            if (string.IsNullOrWhiteSpace(status)) return STATUS_COMPLETE;
            if (status == "Invoice") return STATUS_WAITING_INVOICE;
            if (status == "In Progress") return STATUS_INPROGRESS;
            if (status == "Waiting") return STATUS_WAITING;
            return "";
        }

        /// <summary>
        /// Both Ignore attributes keep these display names out of the table.
        /// </summary>
        [Ignore, SQLite.Ignore]
        public string MetadataCompanyName { get; set; }

        [Ignore, SQLite.Ignore]
        public string MetadataIndexStationName { get; set; }

        [Ignore, SQLite.Ignore]
        public string MetadataIndexNetworkName { get; set; }

        [Ignore, SQLite.Ignore]
        public string MetadataIndexAssignedUserName { get; set; }

        public enum ServicePriority
        {
            Normal,
            Important,
            Critical
        }
    }
}
