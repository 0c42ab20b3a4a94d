using Alexa.ValueObjects;

namespace Alexa.Device
{
    /// <summary>
    /// Availability of Always-on Always-connected (AOAC) capability on device
    /// </summary>
    public class AoAcAvailability: ValueObject<bool>
    {
        /// <summary>
        /// Construction
        /// </summary>
        public AoAcAvailability(bool value): base(value)
        {
        }
    }
}
