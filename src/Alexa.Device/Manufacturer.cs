using Alexa.ValueObjects;

namespace Alexa.Device
{
    /// <summary>
    /// Device manufacturer
    /// </summary>
    public class Manufacturer: ValueObject<string>
    {
        /// <summary>
        /// Construction
        /// </summary>
        public Manufacturer(string value): base(value)
        {
        }
    }
}
