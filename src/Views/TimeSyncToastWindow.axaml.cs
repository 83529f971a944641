/*
 * Shows a small yes/no prompt in the bottom-right corner of the primary screen. It either offers
 * to update a clock that differs from NTP time, or offers to open settings when the time zone is
 * wrong. The caller's callback receives the answer, and closing the window without pressing a
 * button counts as false. After Yes, the clock prompt stays open in an updating state; ShowError
 * can then replace the text, and only the No button is left to close the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace ClassroomCrossApp.Views
{
    public partial class TimeSyncToastWindow : Window
    {
        /// <summary>
        /// This callback runs at most once, because both Respond and the Closing handler check and
        /// set _responded before calling it.
        /// </summary>
        private Action<bool>? _onResponse;
        private bool _responded = false;
        /// <summary>
        /// True for the time-zone prompt, where Yes reports and closes at once. False for the clock
        /// prompt, where Yes leaves the window open.
        /// </summary>
        private bool _yesClosesImmediately;

        public TimeSyncToastWindow()
        {
            InitializeComponent();
        }

        public TimeSyncToastWindow(string localTime, string serverTime, Action<bool> onResponse) : this()
        {
            _onResponse = onResponse;
            _yesClosesImmediately = false;
            Init("Bilgisayar saati senkron değil, güncellensin mi?",
                 $"Local: {localTime}   |   NTP: {serverTime}",
                 "Evet", "Hayır");
        }

        /// <summary>
        /// TimeZone uyarısı: PC'nin timezone'u yanlış ama NTP (mutlak UTC zamanı) doğru.
        /// </summary>
        public static TimeSyncToastWindow CreateTzWarning(string pcTzName, double pcOffsetHours, Action<bool> onResponse)
        {
            // Negative offsets already carry their minus sign when formatted, so only zero or
            // positive offsets get "+". For example, 3 gives "UTC+3h" and -5.5 gives "UTC-5.5h".
            var sign = pcOffsetHours >= 0 ? "+" : "";
            var detail = $"PC saat dilimi: {pcTzName} (UTC{sign}{pcOffsetHours:0.#}h)" +
                         $"   |   Olması gereken: Türkiye (UTC+3)";
            // The object initializer runs after the parameterless constructor, so the controls
            // exist before Init touches them.
            var w = new TimeSyncToastWindow
            {
                _onResponse = onResponse,
                _yesClosesImmediately = true
            };
            w.Init("Bilgisayarın saat dilimi yanlış — saatiniz doğru ama TR'ye alın",
                   detail, "Ayarları Aç", "Kapat");
            return w;
        }

        /// <summary>
        /// Each call adds another set of handlers, so Init must run once per window, after
        /// InitializeComponent.
        /// </summary>
        private void Init(string title, string detail, string yesText, string noText)
        {
            lblTitle.Text = title;
            lblDetail.Text = detail;
            btnYes.Content = yesText;
            btnNo.Content = noText;

            btnYes.Click += (_, _) => Respond(accepted: true);
            btnNo.Click  += (_, _) => Respond(accepted: false);

            // X butonuyla kapatılırsa hayır say
            this.Closing += (s, e) =>
            {
                // Close() calls from Respond also raise Closing, but _responded is already true by
                // then, so the answer is not reported again.
                if (!_responded)
                {
                    _responded = true;
                    _onResponse?.Invoke(false);
                }
            };

            // Sağ alt köşe konumlandır
            this.Opened += (s, e) =>
            {
                try
                {
                    var primary = this.Screens.Primary;
                    // When no primary screen is reported, the window keeps its default position.
                    if (primary != null)
                    {
                        var area = primary.WorkingArea;
                        // WorkingArea is in pixels and ClientSize in device-independent units, so
                        // the size is multiplied by the scale. Example: working area 1920x1040 at
                        // (0,0) and client 440x170 at 1.0 put the window at (1460, 850), 20 from
                        // the bottom-right corner; at 1.5 it goes to (1240, 765).
                        int w = (int)(this.ClientSize.Width * primary.Scaling);
                        int h = (int)(this.ClientSize.Height * primary.Scaling);
                        this.Position = new Avalonia.PixelPoint(
                            area.X + area.Width - w - 20,
                            area.Y + area.Height - h - 20);
                    }
                }
                catch { }
            };
        }

        private void Respond(bool accepted)
        {
            // After an answer only ShowError's "Kapat" (the No button) is enabled: it closes the
            // window without a second answer.
            if (_responded)
            {
                if (!accepted) Close();
                return;
            }
            _responded = true;
            if (accepted)
            {
                if (_yesClosesImmediately)
                {
                    _onResponse?.Invoke(true);
                    try { Close(); } catch { }
                }
                else
                {
                    // Saat uyarısı: sistem saatini ayarla.
                    SetUpdating();
                    _onResponse?.Invoke(true);
                }
            }
            else
            {
                _onResponse?.Invoke(false);
                Close();
            }
        }

        /// <summary>
        /// When called off the UI thread, this method posts itself to the UI thread and returns.
        /// The same pattern is used in ShowError.
        /// </summary>
        public void SetUpdating()
        {
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                btnYes.IsEnabled = false;
                btnNo.IsEnabled = false;
                lblTitle.Text = "Saat güncelleniyor, lütfen bekleyin...";
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(SetUpdating);
            }
        }

        /// <summary>
        /// ShowError leaves only No enabled. Because _responded is already true, pressing it only
        /// closes the window.
        /// </summary>
        public void ShowError(string message)
        {
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                lblTitle.Text = message;
                btnYes.IsEnabled = false;
                btnNo.IsEnabled = true;
                btnNo.Content = "Kapat";
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowError(message));
            }
        }
    }
}
