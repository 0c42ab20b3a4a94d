using System;

namespace Reaver.Core.Interface
{
    public abstract class CoreMessage
    {
        public Guid TraceId
        {
            get { return Guid.NewGuid(); }
        }

        public MessageContext Context { get; set; }
    }
}
