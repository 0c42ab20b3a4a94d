using System;

namespace Alexa.Utilities
{
    /// <summary>
    /// Which steps of a queued item are traced, at Info level or at Debug level.
    /// </summary>
    [Flags]
    public enum QueueTraceOptions
    {
        Post = 1,
        Begin = 2,
        End = 4,
        PostDebug = 8,
        BeginDebug = 16,
        EndDebug = 32,
        PostBeginDebugEnd = Post | BeginDebug | End
    }

    public interface IActionQueue
    {
        void PostItem(Action<object> action, object param, string name, QueueTraceOptions options = QueueTraceOptions.PostBeginDebugEnd);
    }
}
