/*
 * Declares one read-only flag for whether the app is allowed to record.
 */
namespace ReaverUWP.Utilities
{
    public interface IAppCapabilityPermissionsManager
    {
        bool AppRecordingAllowed { get; }
    }
}
