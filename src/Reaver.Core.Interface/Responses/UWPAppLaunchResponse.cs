/*
 * Sealed response whose only content is the constructor's success flag.
 */
namespace Reaver.Core.Interface.Responses
{
    public sealed class UWPAppLaunchResponse : CoreResponse
    {
        public UWPAppLaunchResponse( bool isSuccessful )
        {
            IsSuccessful = isSuccessful;
        }
    }
}
