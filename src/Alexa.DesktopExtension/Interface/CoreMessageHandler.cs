/*
 * Typed handler base: Handle(object) converts with as and calls Handle(T), so a wrong-typed
 * message arrives as null.
 */
namespace Reaver.Core.Interface
{
    public abstract class CoreMessageHandler<T> : ICoreMessageHandler where T : CoreMessage
    {
        public System.Type GetHandledMessageType()
        {
            return typeof(T);
        }

        public CoreResponse Handle(object message)
        {
            return Handle(message as T);
        }

        public abstract CoreResponse Handle(T message);
    }
}
