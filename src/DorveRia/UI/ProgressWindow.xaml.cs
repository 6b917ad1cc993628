/*
 * Shows a progress window owned by Rhino whose bar moves toward the last reported percentage one
 * point per 50 ms timer tick instead of jumping, and lets the user cancel. Callers on any thread
 * send targets through UpdateProgress, then call Complete and CloseWindow; each of these
 * re-invokes itself on the dispatcher thread. Cancelling signals the shared
 * CancellationTokenSource, stops the animation and raises Cancelled, and after that UpdateProgress
 * ignores further reports.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorveRia.UI
{
    /// <summary>
    /// Custom progress window with cancel support
    /// </summary>
    public partial class ProgressWindow : Window
    {
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Last reported percentage, capped at 100; the tick raises _currentPercent by one until it
        /// reaches this value, so going from 10 to 40 takes 30 ticks, about 1.5 s.
        /// </summary>
        private int _targetPercent;
        private int _currentPercent;
        private readonly CancellationTokenSource _cts;

        public bool IsCancelled => _cts?.IsCancellationRequested ?? false;
        public CancellationToken CancellationToken => _cts?.Token ?? CancellationToken.None;
        public event EventHandler Cancelled;

        public ProgressWindow()
        {
            InitializeComponent();
            RhinoWindowHelper.OwnByRhino(this);

            _cts = new CancellationTokenSource();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _timer.Tick += (s, e) =>
            {
                if (_currentPercent < _targetPercent)
                {
                    _currentPercent++;
                    ProgressBar.Value = _currentPercent;
                    PercentText.Text = $"{_currentPercent}%";
                }
            };
            _timer.Start();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); }
            catch { }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the token first, so IsCancelled is already true for any UpdateProgress call
            // that comes in while the handler runs.
            _cts?.Cancel();
            CancelButton.IsEnabled = false;
            CancelButton.Content = "CANCELLING";
            StatusText.Text = "Cancelling...";
            _timer?.Stop();

            // Exceptions from subscribers are swallowed so a failing handler cannot break the
            // cancel click.
            try { Cancelled?.Invoke(this, EventArgs.Empty); }
            catch { }
        }

        public void UpdateProgress(int percent, string status)
        {
            // After a cancel, late reports from the worker are dropped so they do not overwrite
            // the "Cancelling..." status.
            if (IsCancelled) return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(percent, status));
                return;
            }

            _targetPercent = Math.Min(percent, 100);
            StatusText.Text = status;

            // The tick only counts upward, so a target below the shown value, such as a new stage
            // starting again at 0, is applied at once here.
            if (_currentPercent > _targetPercent)
            {
                _currentPercent = _targetPercent;
                ProgressBar.Value = _currentPercent;
                PercentText.Text = $"{_currentPercent}%";
            }
        }

        public void Complete()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(Complete);
                return;
            }

            _targetPercent = 100;
            _currentPercent = 100;
            ProgressBar.Value = 100;
            PercentText.Text = "100%";
            StatusText.Text = "Done!";
            _timer?.Stop();
        }

        public void CloseWindow()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(CloseWindow);
                return;
            }
            _timer?.Stop();
            try { Close(); }
            catch { }
        }
    }
}
