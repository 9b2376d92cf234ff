/*
 * Keeps at most one notice on screen. ShowToast closes any notice still open, then builds and
 * shows a new one on the UI thread. On load the window fades and slides its border in and starts a
 * timer. The timer, a click on the window and the close button all end in Dismiss, which fades the
 * border out, closes the window and clears the shared static reference.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MisaDex
{
    public partial class ToastNotification : Window
    {
        /// <summary>
        /// Shared by all calls so a new notice can close the one before it.
        /// </summary>
        private static ToastNotification _currentToast;
        private DispatcherTimer _closeTimer;
        private readonly Action _onClick;

        public static void ShowToast(string title, string message, Action onClick = null, bool blurMessage = false)
        {
            if (Application.Current == null) return;
            // Invoke runs the body synchronously on the UI thread, so callers on other threads can
            // show notices; any error inside is swallowed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (_currentToast != null)
                    {
                        try { _currentToast.Close(); } catch { }
                        _currentToast = null;
                    }
                    var toast = new ToastNotification(title, message, onClick, blurMessage);
                    _currentToast = toast;
                    toast.Show();
                }
                catch { }
            });
        }

        public ToastNotification(string title, string message, Action onClick, bool blurMessage = false)
        {
            InitializeComponent();
            _onClick = onClick;
            // A null title falls back to "misadex", a null message to empty; both texts are shown
            // lowercased.
            TxtTitle.Text = (title ?? "misadex").ToLowerInvariant();
            TxtMessage.Text = (message ?? "").ToLowerInvariant();

            if (blurMessage)
            {
                TxtMessage.Effect = new BlurEffect { Radius = 8, RenderingBias = RenderingBias.Performance };
            }

            var workArea = SystemParameters.WorkArea;
            // For example, a work area whose right edge is 1920 gives Left = 1920 - 320 - 16 =
            // 1584.
            Left = workArea.Right - Width - 16;
            Top = workArea.Bottom - Height - 16;

            Loaded += ToastNotification_Loaded;
            MouseDown += ToastNotification_MouseDown;
        }

        private void ToastNotification_Loaded(object sender, RoutedEventArgs e)
        {
            // Slide up & fade in
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            RootBorder.BeginAnimation(OpacityProperty, fadeIn);

            // Starts 10 pixels lower and rises to 0 in step with the 200 ms fade.
            var slideIn = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(200));
            SlideTransform.BeginAnimation(TranslateTransform.YProperty, slideIn);

            _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
            _closeTimer.Tick += (s, ev) => Dismiss();
            _closeTimer.Start();
        }

        private void ToastNotification_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Dismiss drops the timer, so a second press during the fade-out does nothing.
            if (_closeTimer == null) return;
            if (_onClick != null) _onClick();
            Dismiss();
        }

        private void Dismiss()
        {
            // Stopping and dropping the timer keeps its tick from calling Dismiss again after a
            // click.
            if (_closeTimer != null)
            {
                _closeTimer.Stop();
                _closeTimer = null;
            }

            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
            fadeOut.Completed += (s, e) =>
            {
                try { Close(); } catch { }
                // Clears the static only if no newer notice has already replaced this one.
                if (_currentToast == this) _currentToast = null;
            };
            RootBorder.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Dismiss();
        }

    }
}
