/*
 * Generic response whose constructor marks IsSuccessful true, with no other data.
 */
namespace Reaver.Core.Interface.Responses
{
    public class SimpleSuccessResponse : CoreResponse
    {
        public SimpleSuccessResponse()
        {
            IsSuccessful = true;
        }
    }
}
