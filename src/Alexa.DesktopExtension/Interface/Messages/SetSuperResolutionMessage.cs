/*
 * Message with an IsEnabled flag and an integer Mode, both freely settable.
 */
namespace Reaver.Core.Interface
{
    public sealed class SetSuperResolutionMessage : CoreMessage
    {
        public bool IsEnabled { get; set; }
        public int Mode { get; set; }
    }
}
