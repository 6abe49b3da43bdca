/*
 * Runs an async upgrade check on the WPF dispatcher at a fixed interval, 24 hours unless one is
 * given. A thread-pool timer fires each tick, an interlocked flag drops ticks while a previous
 * check is still running, and the check itself is marshalled onto the dispatcher thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TalreVan.TortaZa
{
    public sealed class UpgradeCheckScheduler : IDisposable
    {
        private readonly Dispatcher _dispatcher;
        private readonly Func<Task> _checkAsync;
        private readonly TimeSpan _interval;
        private Timer _timer;
        private int _isRunning;

        public UpgradeCheckScheduler(Dispatcher dispatcher, Func<Task> checkAsync, TimeSpan? interval = null)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _checkAsync = checkAsync ?? throw new ArgumentNullException(nameof(checkAsync));
            _interval = interval ?? TimeSpan.FromHours(24);
        }

        public void Start()
        {
            if (_timer != null)
            {
                return;
            }

            // Due time equals the period, so the first check comes one full interval after Start
            // rather than immediately.
            _timer = new Timer(OnTimerTick, null, _interval, _interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTimerTick(object state)
        {
            if (Interlocked.Exchange(ref _isRunning, 1) == 1)
            {
                return;
            }

            _dispatcher.BeginInvoke((Func<Task>)(async () =>
            {
                try
                {
                    await _checkAsync().ConfigureAwait(true);
                }
                finally
                {
                    // The flag clears only once the awaited check finishes or throws, so a check
                    // that outlasts the interval is not overlapped by the next tick.
                    Interlocked.Exchange(ref _isRunning, 0);
                }
            }));
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
