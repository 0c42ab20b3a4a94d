// Stand-in for the Windows Runtime foundation types (Windows.Foundation, Windows.Foundation.Collections)
// and their .NET task bridge (System.WindowsRuntimeSystemExtensions) on Linux.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>An asynchronous operation that completes with a <typeparamref name="TResult"/>;
    /// use <c>AsTask()</c> or <c>await</c> to get the result.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>The stand-in's operations: a wrapper around a task.</summary>
    internal sealed class TaskAsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal TaskAsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        internal Task<TResult> Task { get; }

        internal static IAsyncOperation<TResult> FromResult(TResult result)
        {
            return new TaskAsyncOperation<TResult>(System.Threading.Tasks.Task.FromResult(result));
        }
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>A string-keyed set of values, as passed over app service connections.</summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            if (source is TaskAsyncOperation<TResult> operation)
            {
                return operation.Task;
            }

            throw new NotSupportedException("Only operations returned by the Windows stand-in can be converted to tasks.");
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
