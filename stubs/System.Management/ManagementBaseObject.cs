// Stands in for System.Management.ManagementBaseObject and its properties (PropertyDataCollection, PropertyData).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(IEnumerable<PropertyData> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }

        /// <summary>The value of the named property; throws ManagementException when the object has no such property.</summary>
        public object this[string propertyName] => Properties[propertyName].Value;
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(IEnumerable<PropertyData> properties)
        {
            this.properties = properties.ToList();
        }

        /// <summary>Property names match case-insensitively, as in WMI.</summary>
        public PropertyData this[string propertyName] =>
            properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ManagementException("Not found: property " + propertyName);

        public IEnumerator<PropertyData> GetEnumerator() => properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        /// <summary>
        /// Read-only in this stub, unlike System.Management, where PropertyData.Value can also be
        /// set to change the object's property.
        /// </summary>
        public object Value { get; }
    }
}
