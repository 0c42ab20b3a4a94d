/*
 * Response whose only content is the success flag passed to its constructor.
 */
namespace Reaver.Core.Interface
{
    public class StatusResponse : CoreResponse
    {
        public StatusResponse(bool val)
        {
            IsSuccessful = val;
        }
    }
}
