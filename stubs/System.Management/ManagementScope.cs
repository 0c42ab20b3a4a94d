// Stands in for System.Management.ManagementScope: the WMI namespace a query runs in (e.g. root\WMI).
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }
}
