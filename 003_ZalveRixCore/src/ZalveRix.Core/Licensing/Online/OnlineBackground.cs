namespace ZalveRix.Core.Licensing.Online
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;

    /// <summary>
    /// Where the background check-in is scheduled: once, a minute after the add-in has started,
    /// and then again whenever a command pokes it. The minute keeps the start of AutoCAD quiet.
    /// </summary>
    public sealed class OnlineBackground
    {
        private readonly Func<OnlineLicensing> _factory;
        private readonly Func<TimeSpan, Task> _delay;
        private readonly Func<bool> _offline;
        private OnlineLicensing _online;
        /// <summary>
        /// Whether a run is queued or in flight; read and written only under _gate.
        /// </summary>
        private bool _scheduled;
        /// <summary>
        /// A poke arrived while a run was scheduled, so the loop must go round once more.
        /// </summary>
        private bool _again;
        /// <summary>
        /// A command ran since the last run began; each round takes this flag and clears it.
        /// </summary>
        private bool _commandRan;
        /// <summary>
        /// Besides timing the startup minute, IsRunning marks that Start was called.
        /// </summary>
        private readonly Stopwatch _sinceStart = new Stopwatch();
        private readonly object _gate = new object();
        /// <summary>
        /// Starts completed, so Pending is never null.
        /// </summary>
        private Task _pending = Task.CompletedTask;

        public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(60);

        /// <summary>Creates the job, parsing nothing until it runs.</summary>
        /// <param name="factory">How the add-in builds its <see cref="OnlineLicensing"/>; it may return null.</param>
        /// <param name="delay">The clock, injectable so tests schedule in no time at all.</param>
        /// <param name="offline">The off switch, sampled at run time; defaults to the real one.</param>
        public OnlineBackground(Func<OnlineLicensing> factory, Func<TimeSpan, Task> delay = null, Func<bool> offline = null)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _delay = delay ?? Task.Delay;
            _offline = offline ?? OfflineSwitch.IsSet;
        }

        /// <summary>The running job, if there is one.</summary>
        public static OnlineBackground Current { get; set; }

        /// <summary>Raised on the worker when a run returned something other than nothing to do.</summary>
        public event Action<OnlineResult> Completed;

        /// <summary>The pending run, for tests that need the worker to have finished.</summary>
        public Task Pending
        {
            get
            {
                lock (_gate) return _pending;
            }
        }

        /// <summary>Schedules the first run, once.</summary>
        public void Start()
        {
            lock (_gate)
            {
                // A second Start does nothing.
                if (_sinceStart.IsRunning) return;
                _sinceStart.Start();
                Schedule();
            }
        }

        /// <summary>
        /// The wake-up behind every command: remembers that one ran, and either asks the
        /// scheduled run to go again or schedules a new one.
        /// </summary>
        public void Poke()
        {
            lock (_gate)
            {
                // Pokes before Start are ignored.
                if (!_sinceStart.IsRunning) return;
                _commandRan = true;
                if (_scheduled)
                {
                    // Only one run is ever queued; a poke during one turns into another round of
                    // the same loop.
                    _again = true;
                    return;
                }
                Schedule();
            }
        }

        private void Schedule()
        {
            _scheduled = true;
            // The rest of the startup minute, clamped to zero once the minute has passed, so later
            // runs start at once.
            var wait = StartupDelay - _sinceStart.Elapsed;
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            // Called only with _gate held.
            _pending = Task.Run(() => RunAfter(wait));
        }

        private async Task RunAfter(TimeSpan wait)
        {
            while (true)
            {
                try
                {
                    // Only the first round waits; repeat rounds set the wait to zero.
                    if (wait > TimeSpan.Zero) await _delay(wait).ConfigureAwait(false);
                    bool fromCommand;
                    lock (_gate)
                    {
                        // Taken and cleared under the lock, so a command arriving mid-run counts
                        // toward the next round.
                        fromCommand = _commandRan;
                        _commandRan = false;
                    }
                    // The switch is sampled every round, so setting it stops later runs without a
                    // restart.
                    if (!_offline())
                    {
                        // Built on first use and cached once non-null; a null result is retried on
                        // the next round.
                        if (_online == null) _online = _factory();
                        if (_online != null)
                        {
                            var result = await _online.RunBackgroundAsync(fromCommand)
                                .ConfigureAwait(false);
                            // Raised on the worker thread. An exception from a handler is
                            // swallowed below like any other.
                            if (result.Kind != OnlineResultKind.NothingToDo) Completed?.Invoke(result);
                        }
                    }
                }
                catch (Exception)
                {
                    // A best-effort background check must never take the add-in down.
                }
                lock (_gate)
                {
                    // The loop ends, and _scheduled clears, under the same lock Poke takes, so
                    // every poke either sets _again here or schedules a new run.
                    if (!_again)
                    {
                        _scheduled = false;
                        return;
                    }
                    _again = false;
                    wait = TimeSpan.Zero;
                }
            }
        }
    }
}
