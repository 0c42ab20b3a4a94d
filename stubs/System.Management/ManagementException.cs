// Stands in for System.Management.ManagementException: what WMI throws for bad queries, unknown properties and methods.
namespace System.Management
{
    /// <summary>
    /// Carries only a message, with no ErrorCode or ErrorInformation, unlike the System.Management
    /// class.
    /// </summary>
    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }
}
