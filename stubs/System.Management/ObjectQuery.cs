// Stands in for System.Management's WQL query classes (ObjectQuery, SelectQuery, EventQuery).
namespace System.Management
{
    public class ObjectQuery
    {
        internal ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; }
    }

    /// <summary>"SELECT ... FROM Class" or a bare class name.</summary>
    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName) : base(queryOrClassName)
        {
        }
    }

    /// <summary>A query naming an event class, e.g. "Select * From WmiMonitorBrightnessEvent".</summary>
    public class EventQuery : ObjectQuery
    {
        public EventQuery(string query) : base(query)
        {
        }
    }
}
