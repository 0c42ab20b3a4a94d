// Stands in for System.Management.ManagementObjectSearcher and ManagementObjectCollection: runs a WQL select
// against the JSON repository of the WMI stand-in.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scopePath;
        private readonly string query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            scopePath = scope.Path;
            this.query = query.QueryString;
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            scopePath = scope;
            query = queryString;
        }

        /// <summary>The class's instances now in the repository, with the selected properties (all for *).</summary>
        public ManagementObjectCollection Get()
        {
            WmiRepository.ParseQuery(query, out var className, out var selected);
            var objects = WmiRepository.Load(WmiRepository.ClassFile(scopePath, className))
                .Select(instance => new ManagementObject(scopePath, className, instance,
                    selected == null
                        ? instance.Properties().Select(p => new PropertyData(p.Name, WmiRepository.ToValue(p.Value)))
                        : selected.Select(name => instance.Property(name, StringComparison.OrdinalIgnoreCase) is JProperty p
                            ? new PropertyData(p.Name, WmiRepository.ToValue(p.Value))
                            : new PropertyData(name, null))))
                .ToList();
            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// Does nothing in this stub. The System.Management class releases the resources its
        /// searches hold.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// An empty body here, unlike System.Management, whose collection releases the underlying
        /// WMI enumerator on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
