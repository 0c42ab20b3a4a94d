using Alexa.ValueObjects;

namespace Alexa.Device
{
    /// <summary>
    /// Device family
    /// </summary>
    public class SystemFamily: ValueObject<string>
    {
        /// <summary>
        /// Construction
        /// </summary>
        public SystemFamily(string value): base(value)
        {
        }
    }
}
