/*
 * Message carrying a single free-form State string, settable and unvalidated.
 */
namespace Reaver.Core.Interface
{
    public sealed class LEDAlexaStateMessage : CoreMessage
    {
        public string State { get; set; }
    }
}
