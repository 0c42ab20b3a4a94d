/*
 * Message base: every instance gets a new Guid TraceId when created; Context is settable.
 */
using System;

namespace Reaver.Core.Interface
{
    public abstract class CoreMessage
    {
        private readonly Guid traceId = Guid.NewGuid();

        public Guid TraceId
        {
            get { return traceId; }
        }

        public MessageContext Context { get; set; }
    }
}
