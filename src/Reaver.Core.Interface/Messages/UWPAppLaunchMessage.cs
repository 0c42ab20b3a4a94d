/*
 * Message carrying a PackageFamilyName and an ApplicationId, both set in the constructor through
 * private setters; neither is checked for null or empty.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class UWPAppLaunchMessage : CoreMessage
    {
        public UWPAppLaunchMessage( string packageFamilyName, string applicationId )
        {
            PackageFamilyName = packageFamilyName;
            ApplicationId = applicationId;
        }

        public string PackageFamilyName { get; private set; }
        public string ApplicationId { get; private set; }
    }
}
