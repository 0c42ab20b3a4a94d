/*
 * Tests the extension's utilities directly, without the extension process: one-shot and repeating
 * BackgroundTimer, ordered single-item execution in FreeThreadedActionQueue and FifoTaskScheduler,
 * value equality of log path types, and reading an HRESULT back from a SuperResolutionResponse.
 * Timing tests poll with StandIn.WaitFor and then sleep to show that nothing more happens.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alexa.Logging;
using Alexa.Utilities;
using Reaver.Core.Interface;
using Reaver.Infrastructure;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// Rules of the utilities the extension rests on: timers, queues, value equality, HRESULT errors.
    /// </summary>
    public class UtilityTests
    {
        [Fact]
        public void BackgroundTimerFiresOnceUnlessAutoResetAndStartsAgain()
        {
            // Incremented with Interlocked because the timer raises its event on another thread.
            var ticks = 0;
            using (var timer = new BackgroundTimer(false) { Interval = TimeSpan.FromMilliseconds(20) })
            {
                timer.IntervalElapsed += () => Interlocked.Increment(ref ticks);
                timer.Start();
                Assert.True(StandIn.WaitFor(() => ticks == 1, 2000));
                // With AutoReset false, no second tick may arrive in the next 100 ms.
                Thread.Sleep(100);
                Assert.Equal(1, ticks);

                timer.Start(); // a one-shot timer started again fires again
                Assert.True(StandIn.WaitFor(() => ticks == 2, 2000));

                timer.AutoReset = true;
                timer.Start();
                // At a 20 ms interval, five ticks within 2 s show that it repeats.
                Assert.True(StandIn.WaitFor(() => ticks >= 5, 2000));
                timer.Stop();
                Thread.Sleep(50); // a tick already under way may still land
                // Snapshot taken after the settle time; any later tick would show the timer still
                // running.
                var stopped = ticks;
                Thread.Sleep(100);
                Assert.Equal(stopped, ticks);
            }
        }

        [Fact]
        public void ActionQueueRunsItemsInOrderOneAtATimePastAnException()
        {
            var queue = new FreeThreadedActionQueue("test");
            var order = new ConcurrentQueue<int>();
            var running = 0;
            var overlapped = false;
            var done = new ManualResetEventSlim();
            for (var i = 0; i < 5; i++)
            {
                queue.PostItem(item =>
                {
                    // running rises above 1 only if two items run at the same time.
                    overlapped |= Interlocked.Increment(ref running) > 1;
                    Thread.Sleep(10);
                    order.Enqueue((int)item);
                    Interlocked.Decrement(ref running);
                    // Item 2 is recorded before it throws, so 3 and 4 running afterwards shows
                    // that the queue carries on past the exception.
                    if ((int)item == 2)
                    {
                        throw new InvalidOperationException("item 2 fails");
                    }
                    if ((int)item == 4)
                    {
                        done.Set();
                    }
                }, i, "item");
            }

            Assert.True(done.Wait(5000));
            // Items come out in the order they were posted.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
            Assert.False(overlapped);
        }

        [Fact]
        public void FifoSchedulerRunsTasksInOrderOnOneThreadAndRefusesWorkAfterDispose()
        {
            var order = new ConcurrentQueue<int>();
            var threads = new ConcurrentBag<int>();
            var scheduler = new FifoTaskScheduler("test");
            var factory = new TaskFactory(scheduler);
            for (var i = 0; i < 5; i++)
            {
                // Copied so each task records its own number, not the loop variable.
                var n = i;
                factory.StartNew(() =>
                {
                    Thread.Sleep(5);
                    order.Enqueue(n);
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                });
            }

            scheduler.Dispose(); // waits for the queued work
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
            // All five tasks ran on one thread, and it was not the test thread.
            Assert.Single(threads.Distinct());
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, threads.First());
            // Once disposed, the scheduler refuses work: Start wraps the scheduler's
            // InvalidOperationException in a TaskSchedulerException.
            var refused = Assert.Throws<TaskSchedulerException>(() => new Task(() => { }).Start(scheduler));
            Assert.IsType<InvalidOperationException>(refused.InnerException);
        }

        [Fact]
        public void ValueObjectsAreEqualWithTheSameTypeAndValue()
        {
            Assert.Equal(new LogFilePath("a.log"), new LogFilePath("a.log"));
            Assert.Equal(new LogFilePath("a.log").GetHashCode(), new LogFilePath("a.log").GetHashCode());
            Assert.NotEqual(new LogFilePath("a.log"), new LogFilePath("b.log"));
            // Same value but a different type is not equal.
            Assert.False(new LogFilePath("a.log").Equals(new LogLocation("a.log")));
            Assert.False(new LogFilePath("a.log").Equals(null));
        }

        [Fact]
        public void SuperResolutionHResultIsReadBackFromTheErrorMessage()
        {
            // A negative HRESULT and a small positive one both survive the round trip through the
            // error text.
            Assert.Equal(unchecked((int)0x80070005), SuperResolutionResponse.FromHResult(unchecked((int)0x80070005)).GetHResult());
            Assert.Equal(0x10, SuperResolutionResponse.FromHResult(0x10).GetHResult());
            // A plain result has no error, so no HRESULT.
            Assert.Null(SuperResolutionResponse.FromResult(true, true).GetHResult());
            // Text after "HRESULT 0x" that is not hex yields null, not an exception.
            Assert.Null(SuperResolutionResponse.FromException(new Exception("HRESULT 0xnothex")).GetHResult());
        }
    }
}
