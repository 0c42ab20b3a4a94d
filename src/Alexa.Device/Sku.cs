using Alexa.ValueObjects;

namespace Alexa.Device
{
    /// <summary>
    /// Device SKU
    /// </summary>
    public class Sku: ValueObject<string>
    {
        /// <summary>
        /// Construction
        /// </summary>
        public Sku(string value): base(value)
        {
        }
    }
}
