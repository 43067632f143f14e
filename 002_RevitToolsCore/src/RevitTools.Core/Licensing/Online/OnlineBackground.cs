using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// The background online pass: once, a minute after the add-in started (so Revit's start
    /// stays quiet), and again whenever a command pokes it. The switch is read at run time.
    /// </summary>
    public sealed class OnlineBackground
    {
        public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(60);

        private readonly Func<OnlineLicensing> _factory;
        private readonly Stopwatch _sinceStart = new Stopwatch();
        private readonly object _gate = new object();
        private OnlineLicensing _online;
        private bool _scheduled;
        private bool _again;
        private bool _commandRan;

        /// <param name="factory">How the add-in builds its OnlineLicensing; it may return null.</param>
        public OnlineBackground(Func<OnlineLicensing> factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>The running job, if there is one.</summary>
        public static OnlineBackground Current { get; set; }

        /// <summary>Raised on the worker when a pass did something other than nothing.</summary>
        public event Action<OnlineResult> Completed;

        /// <summary>Schedules the first pass, once.</summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_sinceStart.IsRunning) return;
                _sinceStart.Start();
                Schedule();
            }
        }

        /// <summary>A command ran: the scheduled pass goes again, or a new one is scheduled.</summary>
        public void Poke()
        {
            lock (_gate)
            {
                if (!_sinceStart.IsRunning) return;
                _commandRan = true;
                if (_scheduled)
                {
                    _again = true;
                    return;
                }
                Schedule();
            }
        }

        private void Schedule()
        {
            _scheduled = true;
            var wait = StartupDelay - _sinceStart.Elapsed;
            Task.Run(() => RunAfter(wait < TimeSpan.Zero ? TimeSpan.Zero : wait));
        }

        private async Task RunAfter(TimeSpan wait)
        {
            while (true)
            {
                try
                {
                    if (wait > TimeSpan.Zero) await Task.Delay(wait).ConfigureAwait(false);
                    bool fromCommand;
                    lock (_gate)
                    {
                        fromCommand = _commandRan;
                        _commandRan = false;
                    }
                    if (!OfflineSwitch.IsSet())
                    {
                        if (_online == null) _online = _factory();
                        if (_online != null)
                        {
                            var result = await _online.RunBackgroundAsync(fromCommand).ConfigureAwait(false);
                            if (result.Kind != OnlineResultKind.NothingToDo) Completed?.Invoke(result);
                        }
                    }
                }
                catch (Exception)
                {
                    // A best-effort background pass must never take the add-in down.
                }
                lock (_gate)
                {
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
