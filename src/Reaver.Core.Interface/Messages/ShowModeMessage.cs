/*
 * Message carrying an IsInShowMode flag, fixed by the constructor through a private setter.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class ShowModeMessage : CoreMessage
    {
        public ShowModeMessage(bool isInShowMode)
        {
            IsInShowMode = isInShowMode;
        }

        public bool IsInShowMode { get; private set; }
    }
}
