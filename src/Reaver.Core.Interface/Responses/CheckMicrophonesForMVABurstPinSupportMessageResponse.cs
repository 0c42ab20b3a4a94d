/*
 * Response marked successful at construction, with a public BurstPinSupported field that starts
 * false until set.
 */
namespace Reaver.Core.Interface.Responses
{
    public class CheckMicrophonesForMVABurstPinSupportMessageResponse : CoreResponse
    {
        public bool BurstPinSupported = false;

        public CheckMicrophonesForMVABurstPinSupportMessageResponse()
        {
            IsSuccessful = true;
        }
    }
}
