/*
 * Names the message type a handler takes and turns such a message into a core response.
 */
namespace Reaver.Core.Interface
{
    public interface ICoreMessageHandler
    {
        System.Type GetHandledMessageType();

        CoreResponse Handle(object message);
    }
}
