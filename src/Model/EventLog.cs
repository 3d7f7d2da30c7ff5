using System.Collections.Generic;

namespace IxdaVan.Model
{
    /// <summary>
    /// An account's events, kept on disk as XML and sent to the service as JSON.
    /// </summary>
    public class EventLog
    {
        public List<Event> events = new List<Event>();
    }
}
