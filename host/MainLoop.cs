using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BelmeRen.Host
{
    /// <summary>
    /// The phone's main thread: the app's work and its await continuations run one at a time on
    /// the thread that made the loop. Async void methods (event handlers, commands) count as
    /// running operations until they end.
    /// </summary>
    public class MainLoop : SynchronizationContext
    {
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(50);
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private int _operations;

        public Thread Thread { get; } = Thread.CurrentThread;

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void OperationStarted() => Interlocked.Increment(ref _operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs the queued work until the app has settled: nothing queued, and no operation running
        /// or the user is asked something. afterEach runs after every piece of work.
        /// </summary>
        public void RunUntilSettled(Action afterEach, Func<bool> waitingForUser, TimeSpan timeout)
        {
            SynchronizationContext previous = Current;
            SetSynchronizationContext(this);
            try
            {
                DateTime deadline = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < deadline)
                {
                    if (_queue.TryTake(out Action work, QuietPeriod))
                    {
                        work();
                        afterEach();
                    }
                    else if (Volatile.Read(ref _operations) == 0 || waitingForUser())
                    {
                        return;
                    }
                }
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }
    }
}
