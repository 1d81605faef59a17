// Stand-in for Avalonia.Controls.Maui (not served here): MAUI's dispatcher over Avalonia's UI
// thread, so that bindings, timers and animations of the MAUI pages run there.
using Microsoft.Maui.Dispatching;
using AvaloniaUIDispatcher = Avalonia.Threading.Dispatcher;

namespace Avalonia.Controls.Maui.Hosting
{
    public sealed class AvaloniaDispatcher : IDispatcher, IDispatcherProvider
    {
        public static readonly AvaloniaDispatcher Instance = new AvaloniaDispatcher();

        public bool IsDispatchRequired => !AvaloniaUIDispatcher.UIThread.CheckAccess();

        public bool Dispatch(System.Action action)
        {
            AvaloniaUIDispatcher.UIThread.Post(action);
            return true;
        }

        public bool DispatchDelayed(System.TimeSpan delay, System.Action action)
        {
            Avalonia.Threading.DispatcherTimer.RunOnce(action, delay);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer();

        /// <summary>The UI thread's dispatcher; other threads have none.</summary>
        public IDispatcher GetForCurrentThread() => AvaloniaUIDispatcher.UIThread.CheckAccess() ? this : null;

        private sealed class Timer : IDispatcherTimer
        {
            private readonly Avalonia.Threading.DispatcherTimer _timer = new Avalonia.Threading.DispatcherTimer();

            public Timer()
            {
                _timer.Tick += (sender, e) =>
                {
                    if (!IsRepeating)
                        _timer.Stop();
                    Tick?.Invoke(this, System.EventArgs.Empty);
                };
            }

            public System.TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer.IsEnabled;
            public event System.EventHandler Tick;
            public void Start() => _timer.Start();
            public void Stop() => _timer.Stop();
        }
    }
}
