/*
 * Generic response whose constructor marks IsSuccessful false, with no other data.
 */
namespace Reaver.Core.Interface.Responses
{
    public class SimpleFailureResponse : CoreResponse
    {
        public SimpleFailureResponse()
        {
            IsSuccessful = false;
        }
    }
}
