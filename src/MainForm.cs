using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TelveTix
{
    /// <summary>
    /// The one window: picks an action and a delay, schedules or cancels it, and counts down. In
    /// preview mode the schedule lives in memory only and nothing real is touched.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly bool preview;
        private readonly ScheduleService service;
        private ScheduleState state = new ScheduleState();
        private PowerAction action = PowerAction.Shutdown;
        private readonly CountdownDial dial = new CountdownDial { Dock = DockStyle.Fill };
        private readonly Label message = new Label { Bounds = new Rectangle(16, 320, 328, 44), ForeColor = Theme.Orange, TextAlign = ContentAlignment.MiddleCenter };
        private readonly ModernButton shutdown = new ModernButton { Text = "시스템 종료", Accent = Theme.Orange, Glyph = "power", Bounds = new Rectangle(16, 372, 160, 44) };
        private readonly ModernButton sleep = new ModernButton { Text = "절전", Accent = Theme.Blue, Glyph = "sleep", Bounds = new Rectangle(184, 372, 160, 44) };
        // Schedule accepts 60 to 86400 seconds; the default matches ScheduleState.Seconds (1800).
        private readonly NumericUpDown minutes = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 30, Bounds = new Rectangle(184, 430, 160, 30), TextAlign = HorizontalAlignment.Center, BackColor = Theme.Raised, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        private readonly ModernButton primary = new ModernButton { Primary = true, Bounds = new Rectangle(16, 476, 328, 48), Font = Theme.Font(11f, true) };
        private readonly Timer timer = new Timer { Interval = 1000 };

        public MainForm(bool preview)
        {
            this.preview = preview;
            if (!preview) service = Program.CreateService();
            Text = preview ? "TelveTix 자동 종료 (미리보기)" : "TelveTix 자동 종료";
            ClientSize = new Size(360, 540);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Background; ForeColor = Theme.Text; Font = Theme.Font(10f, false);
            SurfacePanel surface = new SurfacePanel { Bounds = new Rectangle(16, 16, 328, 296) };
            surface.Controls.Add(dial);
            Label label = new Label { Text = "몇 분 후에 실행할까요?", Bounds = new Rectangle(16, 430, 160, 30), ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft };
            Controls.AddRange(new Control[] { surface, message, shutdown, sleep, label, minutes, primary });
            shutdown.Click += (sender, e) => { action = PowerAction.Shutdown; ShowState(state); };
            sleep.Click += (sender, e) => { action = PowerAction.Sleep; ShowState(state); };
            minutes.ValueChanged += (sender, e) => UpdateDial();
            primary.Click += (sender, e) => Submit();
            timer.Tick += (sender, e) =>
            {
                UpdateDial();
                if (state.Remaining(DateTime.UtcNow) > 0) return;
                // At zero the scheduled run or the grace period decides what became of the
                // schedule; a preview countdown just stops.
                timer.Stop();
                if (!preview) ShowState(service.Read());
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ShowState(preview ? state : service.Read());
        }

        /// <summary>
        /// Errors are left to Program's ThreadException handler; the window shows the state read
        /// again afterwards either way, so it never shows a schedule that did not happen.
        /// </summary>
        private void Submit()
        {
            if (state.Pending)
            {
                if (preview) ShowState(new ScheduleState());
                else try { service.Cancel(state.Token); } finally { ShowState(service.Read()); }
                return;
            }
            // Typed text that was not yet committed counts; text that doesn't parse is ignored.
            minutes.ValidateEditTextForInput();
            int seconds = (int)minutes.Value * 60;
            if (preview) ShowState(new ScheduleState { Phase = "Pending", Action = action, Seconds = seconds, TargetUtc = DateTime.UtcNow.AddSeconds(seconds) });
            else try { service.Schedule(action, seconds); } finally { ShowState(service.Read()); }
        }

        private void ShowState(ScheduleState next)
        {
            state = next;
            if (state.Pending) { action = state.Action; minutes.Value = state.Seconds / 60; }
            shutdown.Selected = action == PowerAction.Shutdown; sleep.Selected = action == PowerAction.Sleep;
            shutdown.Enabled = sleep.Enabled = minutes.Enabled = !state.Pending;
            primary.Text = state.Pending ? "예약 취소" : "예약하기";
            primary.Accent = Theme.Accent(action);
            message.Text = state.Error;
            shutdown.Invalidate(); sleep.Invalidate(); primary.Invalidate();
            timer.Enabled = state.Pending;
            UpdateDial();
        }

        private void UpdateDial()
        {
            if (!state.Pending)
            {
                dial.UpdateValue((int)minutes.Value * 60, (int)minutes.Value * 60, action, "시간을 선택해 주세요");
                return;
            }
            string when = state.TargetUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            dial.UpdateValue(state.Remaining(DateTime.UtcNow), state.Seconds, state.Action, when + (state.Action == PowerAction.Sleep ? " 절전 예약됨" : " 종료 예약됨"));
        }

        /// <summary>
        /// A second launch posts ShowMessage, with lParam 1 from a preview caller: only the window
        /// of that kind comes to the front.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)Program.ShowMessage && (m.LParam != IntPtr.Zero) == preview)
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
