/*
 * Message carrying a settable double Brightness with no range check here.
 */
namespace Reaver.Core.Interface
{
    public sealed class SetBrightnessMessage : CoreMessage
    {
        public double Brightness { get; set; }
    }
}
