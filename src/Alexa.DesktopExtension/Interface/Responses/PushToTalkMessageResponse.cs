/*
 * Response whose constructor sets IsSuccessful to true; it adds no other data.
 */
namespace Reaver.Core.Interface
{
    public class PushToTalkMessageResponse : CoreResponse
    {
        public PushToTalkMessageResponse()
        {
            IsSuccessful = true;
        }
    }
}
