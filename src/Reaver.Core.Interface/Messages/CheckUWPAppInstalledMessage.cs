/*
 * Message carrying a PackageFamilyName string, set in the constructor via a private setter,
 * unvalidated.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class CheckUWPAppInstalledMessage : CoreMessage
    {
        public CheckUWPAppInstalledMessage( string packageFamilyName )
        {
            PackageFamilyName = packageFamilyName;
        }

        public string PackageFamilyName { get; private set; }
    }
}
