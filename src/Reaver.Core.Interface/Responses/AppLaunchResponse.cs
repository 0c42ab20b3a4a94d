/*
 * Response whose only content is the success flag given to its constructor.
 */
namespace Reaver.Core.Interface.Responses
{
    public class AppLaunchResponse : CoreResponse
    {
        public AppLaunchResponse( bool isSuccessful )
        {
            IsSuccessful = isSuccessful;
        }
    }
}
