using System;

namespace Alexa.Utilities
{
    /// <summary>
    /// A timer abstraction. LogMemoryBuffer sets Interval and AutoReset, subscribes to
    /// IntervalElapsed, then calls Start.
    /// </summary>
    public interface ITimer
    {
        string Name { get; set; }

        TimeSpan Interval { get; set; }

        bool AutoReset { get; set; }

        event Action IntervalElapsed;

        void Start();

        void Stop();
    }

    public interface ITimer<T>
    {
    }
}
