using Alexa.ValueObjects;

namespace Alexa.Device
{
    /// <summary>
    /// Device model
    /// </summary>
    public class Model: ValueObject<string>
    {
        /// <summary>
        /// Construction
        /// </summary>
        public Model(string value): base(value)
        {
        }
    }
}
