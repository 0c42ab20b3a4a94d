/*
 * Response that always starts with IsSuccessful true; it has no other members.
 */
namespace Reaver.Core.Interface
{
    public class LEDAlexaStateMessageResponse : CoreResponse
    {
        public LEDAlexaStateMessageResponse()
        {
            IsSuccessful = true;
        }
    }
}
