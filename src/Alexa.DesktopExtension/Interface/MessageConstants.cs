/*
 * Holds three shared string constants named for message type, message and response keys.
 */
namespace Reaver.Core.Interface
{
    public sealed class MessageConstants
    {
        public const string MESSAGE_TYPE_KEY = "MessageType";
        public const string MESSAGE_KEY = "Message";
        public const string RESPONSE_KEY = "Response";
    }
}
