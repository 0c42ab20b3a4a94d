/*
 * Response with an empty constructor, so IsSuccessful keeps its default false.
 */
namespace Reaver.Core.Interface.Responses
{
    public class SystemEventMessageResponse : CoreResponse
    {
        public SystemEventMessageResponse()
        {
        }
    }
}
