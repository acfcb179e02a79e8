using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace TelveTix
{
    /// <summary>
    /// Extension for NumericUpDown that parses the typed text with the current culture and clamps
    /// it into the control's range. Text that does not parse leaves Value unchanged. For example,
    /// Minimum 1, Maximum 1440 and typed "2000" gives Value 1440.
    /// </summary>
    internal static class NumericInput
    {
        public static void ValidateEditTextForInput(this NumericUpDown control)
        {
            decimal parsed;
            if (decimal.TryParse(control.Text, out parsed))
            {
                control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, parsed));
            }
        }
    }
}

namespace TelveTix
{
    /// <summary>
    /// Shared palette and drawing helpers used by SurfacePanel, ModernButton and CountdownDial.
    /// Methods that return a GraphicsPath hand ownership to the caller, who must dispose it.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color Background = Color.FromArgb(16, 17, 20);
        public static readonly Color Surface = Color.FromArgb(24, 25, 30);
        public static readonly Color Raised = Color.FromArgb(32, 33, 39);
        public static readonly Color Border = Color.FromArgb(58, 59, 67);
        public static readonly Color Text = Color.FromArgb(242, 240, 237);
        public static readonly Color Muted = Color.FromArgb(172, 170, 182);
        public static readonly Color Orange = Color.FromArgb(255, 134, 81);
        public static readonly Color Blue = Color.FromArgb(158, 188, 255);

        public static Font Font(float size, bool bold)
        {
            // Size is in points, so the rendered pixel size follows the display DPI.
            return new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Sleep maps to Blue and every other action maps to Orange. The buttons and the dial both
        /// color themselves through this.
        /// </summary>
        public static Color Accent(PowerAction action)
        {
            return action == PowerAction.Sleep ? Blue : Orange;
        }

        public static GraphicsPath Rounded(RectangleF rect, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // Each arc's diameter is clamped to the shorter side so the corners cannot overlap.
            // For example, a 20x10 rect with radius 12 gives min(24, 10) = 10, which produces a
            // fully rounded pill.
            float diameter = Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height));
            // Four quarter arcs are added clockwise from the top-left. CloseFigure then joins the
            // last arc back to the first with the straight edges.
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Draws the standby/shutdown glyph. Standby is a closed crescent;
        /// shutdown is an open circle with a gap at the top.
        /// </summary>
        public static void PowerGlyph(Graphics g, RectangleF rect, Color color, bool sleep)
        {
            // Stroke width scales with the glyph: a 22px box gives 2.0. Below about 17.6px the
            // stroke stays at the 1.6 floor.
            using (Pen pen = new Pen(color, Math.Max(1.6f, rect.Width / 11f)))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                if (sleep)
                {
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        // Maps fractional coordinates into rect. Values outside 0..1, such as
                        // -0.07, 1.04 and 1.16, let the curves bulge slightly past the box.
                        Func<float, float, PointF> p = (x, y) => new PointF(
                            rect.Left + rect.Width * x,
                            rect.Top + rect.Height * y);
                        // The three Bezier segments share their endpoints, so the crescent is one
                        // continuous loop that starts and ends at (0.95, 0.62).
                        path.AddBezier(p(0.95f, 0.62f), p(0.61f, 0.72f), p(0.29f, 0.39f), p(0.42f, 0.04f));
                        path.AddBezier(p(0.42f, 0.04f), p(0.08f, 0.12f), p(-0.07f, 0.49f), p(0.12f, 0.79f));
                        path.AddBezier(p(0.12f, 0.79f), p(0.4f, 1.16f), p(0.91f, 1.04f), p(0.95f, 0.62f));
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                }
                else
                {
                    // GDI angles run clockwise from the right with y pointing down. Starting at
                    // -52 and sweeping 284 degrees ends at -128, which leaves a 76-degree gap
                    // centered on -90, the top.
                    g.DrawArc(pen, rect, -52f, 284f);
                    // The vertical stroke starts 1px above the box and passes through the top gap
                    // down to 48% of the height.
                    g.DrawLine(pen, rect.Left + rect.Width / 2f, rect.Top - 1f, rect.Left + rect.Width / 2f, rect.Top + rect.Height * 0.48f);
                }
            }
        }
    }

    /// <summary>
    /// Panel that paints a one-pixel rounded outline over its Surface background. Outline and
    /// CornerRadius are read on every paint.
    /// </summary>
    internal class SurfacePanel : Panel
    {
        public Color Outline = Theme.Border;
        public int CornerRadius = 12;

        public SurfacePanel()
        {
            DoubleBuffered = true;
            BackColor = Theme.Surface;
            Padding = new Padding(18);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The 0.7px inset keeps the 1px pen inside the client area so the outline is not
            // clipped at the right and bottom edges.
            using (GraphicsPath path = Theme.Rounded(new RectangleF(0.7f, 0.7f, Width - 1.4f, Height - 1.4f), CornerRadius))
            using (Pen pen = new Pen(Outline, 1f))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }
    }

    /// <summary>
    /// Owner-drawn button with hover, selected, primary and optional power-glyph looks. Every state
    /// change calls Invalidate so the next paint picks up the new look.
    /// </summary>
    internal sealed class ModernButton : Button
    {
        private bool hovered;
        public bool Selected;
        public bool Primary;
        public Color Accent = Theme.Orange;
        public string Glyph = "";

        public ModernButton()
        {
            // Opaque together with the empty OnPaintBackground means OnPaint alone must cover the
            // whole client area. That is why OnPaint starts by filling with the parent's color.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            BackColor = Theme.Raised; ForeColor = Theme.Text;
            Font = Theme.Font(10.5f, false); Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
            AccessibleRole = AccessibleRole.PushButton;
        }

        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Filling with the parent's back color makes the area outside the rounded corners
            // blend in. With no parent, Theme.Background is used.
            using (SolidBrush parent = new SolidBrush(Parent == null ? Theme.Background : Parent.BackColor))
                g.FillRectangle(parent, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Converts 96-DPI design units to device pixels. For example, 144 DPI gives 1.5.
            float scale = g.DpiX / 96f;
            // Fill priority: an enabled Primary button uses Accent, otherwise a Selected button
            // uses the dark selection fill, otherwise Raised. The next line overrides this for a
            // Selected button whose accent is Blue, even if it is Primary. Hover then lightens the
            // result by 7%.
            Color fill = Primary && Enabled ? Accent : (Selected ? Color.FromArgb(42, 40, 42) : Theme.Raised);
            if (Selected && Accent == Theme.Blue) fill = Color.FromArgb(36, 43, 58);
            if (hovered && Enabled) fill = ControlPaint.Light(fill, .07f);
            Color outline = Selected ? Accent : (hovered && Enabled ? Color.FromArgb(103, 105, 116) : Theme.Border);
            // Primary text uses the dark background color so it reads on the accent fill. Disabled
            // text is grey unless the button is Selected.
            Color text = Selected ? Accent : (!Enabled ? Color.FromArgb(138, 136, 147) : (Primary ? Theme.Background : Theme.Text));
            using (GraphicsPath path = Theme.Rounded(new RectangleF(scale, scale, Width - 2 * scale, Height - 2 * scale), 8f * scale))
            using (SolidBrush b = new SolidBrush(fill))
            using (Pen p = new Pen(Enabled ? outline : Theme.Border, scale))
            {
                g.FillPath(b, path); g.DrawPath(p, path);
            }
            // Default text area with an 8px horizontal inset, used when no glyph is drawn.
            Rectangle textRect = new Rectangle(8, 2, Width - 16, Height - 4);

            // "sleep" draws the crescent and any other non-empty value draws the shutdown glyph,
            // tinted with the text color.
            if (Glyph != "")
            {
                Size textSize = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
                float glyphWidth = 17f * scale;
                // Centers the glyph, an 11px gap and the text as one group. For example, Width
                // 200, text width 80 and scale 1 give (200-80-17-11)/2 = 46, so the text starts at
                // 46+17+11 = 74. Only the glyph position is clamped to 12, so the text rect still
                // uses the unclamped value.
                float textLeft = (Width - textSize.Width - glyphWidth - 11f) / 2f;
                Theme.PowerGlyph(
                    g,
                    new RectangleF(Math.Max(12f, textLeft), (Height - glyphWidth) / 2f, glyphWidth, glyphWidth),
                    text,
                    Glyph == "sleep");
                // The text rect is narrowed to the measured width plus 2, so centering inside it
                // keeps the text next to the glyph.
                textRect = new Rectangle((int)(textLeft + glyphWidth + 11f), 2, textSize.Width + 2, Height - 4);
            }
            TextRenderer.DrawText(g, Text, Font, textRect, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // The dotted inner ring appears only while focused and only when Windows is showing
            // keyboard focus cues.
            if (Focused && ShowFocusCues)
            {
                RectangleF focus = new RectangleF(5f * scale, 5f * scale, Width - 10f * scale, Height - 10f * scale);
                using (GraphicsPath focusPath = Theme.Rounded(focus, 4f * scale))
                using (Pen focusPen = new Pen(Theme.Text, scale))
                {
                    focusPen.DashStyle = DashStyle.Dot;
                    g.DrawPath(focusPen, focusPath);
                }
            }
        }
    }

    /// <summary>
    /// Circular countdown display: a track ring, a glowing progress arc and three centered text
    /// lines. State changes only through UpdateValue.
    /// </summary>
    internal sealed class CountdownDial : Control
    {
        /// <summary>
        /// These texts are shown until the first UpdateValue call.
        /// </summary>
        private string timeText = "00:30:00", caption = "종료까지 남은 시간", subtext = "시간을 선택해 주세요";
        private float progress = 1f;
        public Color Accent = Theme.Orange;

        public CountdownDial()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            AccessibleRole = AccessibleRole.StaticText;
            TabStop = false;
        }

        /// <summary>
        /// Formats the remaining time, picks the caption and accent from the action, and updates
        /// AccessibleName. Nothing is repainted when every visible value is unchanged, so it can be
        /// called on every timer tick cheaply.
        /// </summary>
        public void UpdateValue(int remaining, int total, PowerAction action, string subtitle)
        {
            string text = ScheduleState.Format(remaining);
            Color accent = Theme.Accent(action);
            // Progress is the fraction remaining, clamped to 0..1. For example, 900 of 1800 gives
            // 0.5, and a total of 0 or less shows a full ring.
            float nextProgress = total <= 0 ? 1f : Math.Max(0, Math.Min(1, (float)remaining / total));
            string nextCaption = action == PowerAction.Sleep ? "절전까지 남은 시간" : "종료까지 남은 시간";
            if (timeText == text && caption == nextCaption && subtext == subtitle && progress == nextProgress && Accent == accent) return;
            timeText = text; caption = nextCaption; subtext = subtitle; progress = nextProgress; Accent = accent;
            AccessibleName = caption + " " + timeText;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float scale = g.DpiX / 96f;
            // Ring diameter is the smaller client side minus a 32-unit margin, with a minimum of
            // 30px.
            float side = Math.Max(30f, Math.Min(Width, Height) - 32f * scale);
            RectangleF rect = new RectangleF((Width - side) / 2f, (Height - side) / 2f, side, side);
            using (Pen track = new Pen(Color.FromArgb(48, 49, 56), 2f * scale)) g.DrawEllipse(track, rect);
            if (progress > 0f)
            {
                // Glow layers are drawn widest first. Layer 3 is 11 units wide at alpha 8 and
                // layer 1 is 5 units wide at alpha 20, so the glow gets brighter toward the arc.
                // The sweep starts at the top and is at least 0.1 degree.
                for (int layer = 3; layer >= 1; layer--)
                {
                    using (Pen glow = new Pen(Color.FromArgb(8 + (3 - layer) * 6, Accent), (2 + layer * 3) * scale))
                        g.DrawArc(glow, rect, -90, Math.Max(.1f, 359.95f * progress));
                }
                using (Pen active = new Pen(Accent, 2.2f * scale)) { active.StartCap = active.EndCap = LineCap.Round; g.DrawArc(active, rect, -90, Math.Max(.1f, 359.95f * progress)); }
            }
            // Caption, time and subtitle are placed at fixed DPI-scaled offsets from the vertical
            // center.
            int center = Height / 2;
            using (Font captionFont = Theme.Font(10f, false))
            using (Font timeFont = new Font("Segoe UI", 31f, FontStyle.Regular, GraphicsUnit.Point))
            using (Font subFont = Theme.Font(9f, false))
            {
                DrawLine(g, caption, captionFont, Theme.Muted, center - (int)(52f * scale), (int)(24f * scale));
                DrawLine(g, timeText, timeFont, Accent, center - (int)(25f * scale), (int)(60f * scale));
                DrawLine(g, subtext, subFont, Theme.Muted, center + (int)(43f * scale), (int)(38f * scale));
            }
        }

        /// <summary>
        /// Draws one centered, word-wrapped line with a 12px side margin. NoPrefix keeps '&amp;'
        /// literal.
        /// </summary>
        private void DrawLine(Graphics g, string text, Font font, Color color, int top, int height)
        {
            TextRenderer.DrawText(g, text, font, new Rectangle(12, top, Width - 24, height), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
}

namespace TelveTix
{
    /// <summary>Single persisted schedule state shared by the UI and the scheduled run.</summary>
    public sealed class ScheduleState
    {
        /// <summary>
        /// Token stays empty until Schedule assigns a 32-character GUID. The Phase strings used
        /// across the service are Idle, Pending, Expired, Missing, Cancelled, Executing, Completed
        /// and Failed.
        /// </summary>
        public string Token = "";
        public PowerAction Action;
        public int Seconds = 1800;
        public DateTime TargetUtc;
        public string Phase = "Idle";
        public string Error = "";
        public string Executable = "";

        public bool Pending { get { return Phase == "Pending"; } }
        /// <summary>
        /// Rounds up so a partial second still counts. For example, 0.2s left gives 1, and any time
        /// past the target gives 0.
        /// </summary>
        public int Remaining(DateTime utcNow)
        {
            return Math.Max(0, (int)Math.Ceiling((TargetUtc - utcNow).TotalSeconds));
        }
        /// <summary>
        /// Hours are not wrapped at 24. For example, 3725 gives "01:02:05" and 90000 gives
        /// "25:00:00". Negative input shows as 00:00:00.
        /// </summary>
        public static string Format(int seconds)
        {
            seconds = Math.Max(0, seconds);
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", seconds / 3600, (seconds % 3600) / 60, seconds % 60);
        }
    }

    /// <summary>
    /// XML state file protected by a named mutex. Every read-modify-write operation is serialized.
    /// </summary>
    public sealed class StateStore
    {
        /// <summary>
        /// The UI and the scheduled run pass the same directory, so they share the file and the
        /// mutex derived from it.
        /// </summary>
        public readonly string DirectoryPath;
        private readonly string lockName;
        public string FilePath { get { return Path.Combine(DirectoryPath, "schedule.xml"); } }

        public StateStore(string directory)
        {
            // Normalizing to a full path makes different spellings of one folder produce the same
            // lock name.
            DirectoryPath = Path.GetFullPath(directory);
            using (SHA256 sha = SHA256.Create())
            {
                // The lock name is the SHA-256 of the upper-cased path, hex-encoded, first 24
                // characters. The Local\ prefix scopes the mutex to the current session.
                lockName = @"Local\TelveTix.Power.State." + BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(DirectoryPath.ToUpperInvariant()))).Replace("-", "").Substring(0, 24);
            }
        }

        /// <summary>
        /// Load and Save do not lock by themselves. Callers wrap each read-modify-write in a using
        /// block on this value.
        /// </summary>
        public IDisposable Lock() { return new StateLock(lockName); }

        public ScheduleState Load()
        {
            // A missing file yields a default Idle state with 1800 seconds.
            if (!File.Exists(FilePath)) return new ScheduleState();
            // Files over 32 KiB are rejected before parsing.
            if (new FileInfo(FilePath).Length > 32 * 1024) throw new IOException("예약 정보 파일이 올바르지 않습니다.");
            // DTDs are prohibited and no resolver is set, so no external entities or documents are
            // loaded.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(FilePath, settings)) document.Load(reader);
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "AutoShutdown" || root.GetAttribute("schema") != "2")
                throw new IOException("예약 정보 형식을 확인할 수 없습니다.");
            ScheduleState state = new ScheduleState();
            state.Token = root.GetAttribute("token");
            state.Phase = root.GetAttribute("phase");
            string action = root.GetAttribute("action");
            if (action != "Sleep" && action != "Shutdown") throw new IOException("예약 동작이 올바르지 않습니다.");
            state.Action = action == "Sleep" ? PowerAction.Sleep : PowerAction.Shutdown;
            int parsedSeconds;
            // Seconds that are missing, unparsable or outside 60..86400 keep the default of 1800.
            if (int.TryParse(root.GetAttribute("seconds"), out parsedSeconds) && parsedSeconds >= 60 && parsedSeconds <= 86400)
                state.Seconds = parsedSeconds;
            DateTime target;
            // RoundtripKind reads back the "o" format written by Save. An unparsable value leaves
            // TargetUtc at DateTime.MinValue, which the Pending check below rejects.
            if (DateTime.TryParse(root.GetAttribute("targetUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out target))
                state.TargetUtc = target.ToUniversalTime();
            state.Executable = root.GetAttribute("executable");
            // The error message is stored as the root element's text content rather than as an
            // attribute.
            state.Error = root.InnerText;
            // A Pending state needs a 32-character token and a real target, or the file is treated
            // as damaged.
            if (state.Pending && (state.Token.Length != 32 || state.TargetUtc == DateTime.MinValue))
                throw new IOException("예약 정보가 손상되었습니다. 예약을 새로 확인해 주세요.");
            return state;
        }

        public void Save(ScheduleState state)
        {
            Directory.CreateDirectory(DirectoryPath);
            // Writing a ".new" file and then replacing or moving it means a reader never sees a
            // half-written schedule. File.Replace is given no backup file.
            string temporary = FilePath + ".new";
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter writer = XmlWriter.Create(temporary, settings))
            {
                writer.WriteStartElement("AutoShutdown");
                writer.WriteAttributeString("schema", "2");
                writer.WriteAttributeString("token", state.Token);
                writer.WriteAttributeString("phase", state.Phase);
                writer.WriteAttributeString("action", state.Action.ToString());
                writer.WriteAttributeString("seconds", state.Seconds.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("targetUtc", state.TargetUtc.ToString("o", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("executable", state.Executable);
                // A null Error is written as empty text.
                writer.WriteString(state.Error ?? "");
                writer.WriteEndElement();
            }
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null);
            else File.Move(temporary, FilePath);
        }

        /// <summary>
        /// Holds the named mutex from construction until Dispose.
        /// </summary>
        private sealed class StateLock : IDisposable
        {
            private readonly Mutex mutex;
            private bool held;
            public StateLock(string name)
            {
                mutex = new Mutex(false, name);
                // Waits up to 5 seconds. An abandoned mutex still transfers ownership, so it
                // counts as acquired.
                try { held = mutex.WaitOne(5000); }
                catch (AbandonedMutexException) { held = true; }
                // The handle is disposed before throwing, because the caller never receives an
                // object to dispose.
                if (!held) { mutex.Dispose(); throw new TimeoutException("다른 예약 작업이 진행 중입니다. 잠시 후 다시 시도해 주세요."); }
            }
            public void Dispose()
            {
                // Clearing held first means a second Dispose does not release the mutex again.
                if (held) { held = false; mutex.ReleaseMutex(); }
                mutex.Dispose();
            }
        }
    }

    /// <summary>Coordinates UI, Task Scheduler, and scheduled shutdown without TOCTOU stale writes.</summary>
    public sealed class ScheduleService
    {
        /// <summary>
        /// Every public method loads and saves through this store while holding its lock.
        /// </summary>
        private readonly StateStore store;
        private readonly ITaskRegistry tasks;
        /// <summary>
        /// Compared directly with TargetUtc, so the clock must return UTC.
        /// </summary>
        private readonly Func<DateTime> clock;
        private readonly string executable;

        public ScheduleService(StateStore store, ITaskRegistry tasks, string executable, Func<DateTime> clock)
        {
            this.store = store; this.tasks = tasks; this.executable = executable; this.clock = clock;
        }

        /// <summary>
        /// Loads the state and, if it is Pending, reconciles it with the clock, the registered task
        /// and the executable. Expired and Missing are persisted, while a moved executable only
        /// sets Error on the returned copy and keeps it Pending.
        /// </summary>
        public ScheduleState Read()
        {
            using (store.Lock())
            {
                ScheduleState state = store.Load();
                if (state.Pending)
                {
                    // The 90-second grace matches RunScheduled's lateness limit, so a schedule is
                    // treated as expired after the point where its run would skip it.
                    if (clock() > state.TargetUtc.AddSeconds(90))
                    {
                        state.Phase = "Expired"; state.Error = "예정 시각을 지나 실행되지 않은 예약입니다. 새 시간을 선택해 주세요.";
                        store.Save(state);
                    }
                    else if (!tasks.Matches(state))
                    {
                        state.Phase = "Missing"; state.Error = "Windows에서 예약을 찾을 수 없습니다. 다시 예약해 주세요.";
                        store.Save(state);
                    }
                    else if (!File.Exists(state.Executable))
                    {
                        state.Error = "예약에 연결된 실행 파일이 이동되었습니다. 예약을 취소한 뒤 다시 등록해 주세요.";
                    }
                }
                return state;
            }
        }

        /// <summary>
        /// Validates the range and executable, then replaces the stored state with a new Pending
        /// schedule and registers the Windows task for it.
        /// </summary>
        public ScheduleState Schedule(PowerAction action, int seconds)
        {
            if (seconds < 60 || seconds > 86400) throw new ArgumentOutOfRangeException("seconds", "1분부터 24시간 사이로 설정해 주세요.");
            if (!File.Exists(executable)) throw new FileNotFoundException("프로그램 실행 파일을 찾을 수 없습니다.");
            using (store.Lock())
            {
                ScheduleState current = store.Load();
                // Only a live schedule blocks a new one: one that is Pending, within the grace
                // period and still registered. A stale Pending state is simply overwritten.
                if (current.Pending && current.TargetUtc.AddSeconds(90) > clock() && tasks.Matches(current))
                    throw new InvalidOperationException("이미 예약이 있습니다. 기존 예약을 먼저 취소해 주세요.");
                DateTime target = clock().AddSeconds(seconds);
                // Rounds the target up to a whole second and marks it UTC. For example,
                // 12:00:00.300 plus 1800 gives 12:30:01.
                target = new DateTime((target.Ticks + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
                ScheduleState next = new ScheduleState
                {
                    Token = Guid.NewGuid().ToString("N"), Action = action, Seconds = seconds,
                    TargetUtc = target, Phase = "Pending", Executable = executable
                };
                // The state is saved before registering, so a task launch finds a Pending state
                // with its token. If registration throws, the previous state is written back and
                // the error propagates.
                store.Save(next);
                try { tasks.Register(next); }
                catch { store.Save(current); throw; }
                return next;
            }
        }

        /// <summary>
        /// Succeeds only for the current Pending token. Otherwise the caller is told the state
        /// changed.
        /// </summary>
        public ScheduleState Cancel(string token)
        {
            using (store.Lock())
            {
                ScheduleState state = store.Load();
                if (!state.Pending || state.Token != token) throw new InvalidOperationException("예약 상태가 변경되었습니다. 현재 상태를 다시 확인해 주세요.");
                // The phase changes first, so a delayed scheduled launch no longer runs.
                state.Phase = "Cancelled"; state.Error = "";
                store.Save(state);
                // If task deletion fails, the state stays Cancelled and only the message records
                // the leftover task.
                try { tasks.Delete(); }
                catch (Exception error)
                {
                    state.Error = "예약 실행은 취소되었습니다. Windows 작업 정리는 완료하지 못했습니다: " + error.Message;
                    store.Save(state);
                }
                return state;
            }
        }

        /// <summary>
        /// Runs one scheduled launch. It returns true only when the power request completed without
        /// throwing.
        /// </summary>
        public bool RunScheduled(string token, IPowerController power)
        {
            ScheduleState state;
            using (store.Lock())
            {
                state = store.Load();
                // A stale or foreign token, or a non-Pending state, returns false and leaves the
                // file untouched.
                if (!state.Pending || state.Token != token) return false;
                double late = (clock() - state.TargetUtc).TotalSeconds;
                // A launch before the target returns false without changing the state.
                if (late < 0) return false;
                if (late > 90)
                {
                    state.Phase = "Expired"; state.Error = "실행 가능한 시각을 지나 예약을 건너뛰었습니다.";
                    store.Save(state); return false;
                }
                // Executing is saved before the lock is released. A Cancel or a second launch then
                // fails its Pending check and cannot act on this schedule.
                state.Phase = "Executing"; store.Save(state);
            }
            // The power request runs while the lock is not held. Any exception becomes a Failed
            // state that carries the message.
            try { power.Execute(state.Action); state.Phase = "Completed"; state.Error = ""; }
            catch (Exception error) { state.Phase = "Failed"; state.Error = "Windows 전원 요청에 실패했습니다: " + error.Message; }
            using (store.Lock())
            {
                ScheduleState current = store.Load();
                // The outcome is written only if the file still holds this token in Executing. If
                // a newer schedule was saved meanwhile, it is left untouched.
                if (current.Token == token && current.Phase == "Executing") store.Save(state);
            }
            return state.Phase == "Completed";
        }
    }

}
