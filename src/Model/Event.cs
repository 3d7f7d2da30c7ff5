/*
 * Plain data for one event: ids, media details and a watched Segment, serialized inside EventLog
 * to XML on disk and to JSON for the service.
 */
namespace IxdaVan.Model
{
    /// <summary>
    /// One viewing event; OccurredAt is Unix time.
    /// </summary>
    public class Event
    {
        public string Type { get; set; }
        public int AccountId { get; set; }
        public int UserId { get; set; }
        public int ProductId { get; set; }
        public int ResourceId { get; set; }
        public string DeliveryType { get; set; }
        public int MediaLength { get; set; }
        public Segment Segment { get; set; }
        public long OccurredAt { get; set; }
    }
}
