/*
 * Response carrying IsLocked; IsSuccessful is never set here, so it stays false.
 */
namespace Reaver.Core.Interface.Responses
{
    public class CheckLockScreenStatusResponse : CoreResponse
    {
        public bool IsLocked { get; }

        public CheckLockScreenStatusResponse(bool isLocked)
        {
            IsLocked = isLocked;
        }
    }
}
