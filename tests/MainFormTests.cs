/*
 * Drives MainForm as a shown window. A preview form schedules from typed text, counts down and
 * cancels in memory. A normal form schedules and cancels through the service, and the test reads
 * the result back from the program's state folder. WndProc is invoked directly to check which
 * ShowMessage brings a window forward. Controls are found by type in the control tree.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TelveTix.Tests
{
    /// <summary>The window as Program opens it; needs an X display (xvfb-run).</summary>
    [Collection("Program state")]
    public sealed class MainFormTests
    {
        /// <summary>
        /// Finds direct children of type T first, then searches each child the same way, so
        /// controls nested in a panel, such as the dial, are found too.
        /// </summary>
        private static T[] All<T>(Control parent)
        {
            return parent.Controls.OfType<T>().Concat(parent.Controls.Cast<Control>().SelectMany(c => All<T>(c))).ToArray();
        }

        /// <summary>
        /// Single throws unless exactly one button in the form has Primary set.
        /// </summary>
        private static ModernButton Primary(Form form) { return All<ModernButton>(form).Single(b => b.Primary); }

        [Fact]
        public void PreviewCountsDownInMemoryAndCancelClearsIt()
        {
            using (MainForm form = new MainForm(true))
            {
                form.Show();
                NumericUpDown minutes = All<NumericUpDown>(form).Single();
                CountdownDial dial = All<CountdownDial>(form).Single();
                // Typed text that was not committed yet counts.
                minutes.Text = "2";
                // Submit commits the typed text first, so this schedules 2 minutes, which is 120
                // seconds.
                Primary(form).PerformClick();
                Assert.False(minutes.Enabled);
                Assert.Equal("종료까지 남은 시간 00:02:00", dial.AccessibleName);
                Stopwatch watch = Stopwatch.StartNew();
                while (dial.AccessibleName.EndsWith("00:02:00") && watch.ElapsedMilliseconds < 5000) Application.DoEvents();
                Assert.Equal("종료까지 남은 시간 00:01:59", dial.AccessibleName);
                // A click while Pending takes the cancel branch, and in preview that shows a fresh
                // state, which enables the inputs again.
                Primary(form).PerformClick();
                Assert.True(minutes.Enabled);
            }
        }

        [Fact]
        public void NormalWindowSchedulesAndCancelsThroughTheService()
        {
            // Clears any leftover schedule, so the first click below schedules instead of
            // cancelling.
            ProgramState.Store().Save(new ScheduleState());
            using (MainForm form = new MainForm(false))
            {
                form.Show();
                All<ModernButton>(form).Single(b => b.Glyph == "sleep").PerformClick();
                // The minutes box keeps its default of 30, which is why 1800 seconds is expected.
                Primary(form).PerformClick();
                ScheduleState saved = ProgramState.Store().Load();
                Assert.Equal("Pending", saved.Phase);
                Assert.Equal(PowerAction.Sleep, saved.Action);
                Assert.Equal(1800, saved.Seconds);
                Primary(form).PerformClick();
                Assert.Equal("Cancelled", ProgramState.Store().Load().Phase);
            }
        }

        [Fact]
        public void ShowMessageRestoresOnlyAWindowOfItsOwnKind()
        {
            using (MainForm form = new MainForm(true))
            {
                // Without a window manager (xvfb) a shown window can't be minimized: this one keeps
                // the state that WndProc reads and sets.
                form.WindowState = FormWindowState.Minimized;
                MethodInfo wndProc = typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // LParam zero comes from a normal launch, so this preview form ignores it and
                // stays minimized.
                wndProc.Invoke(form, new object[] { Message.Create(IntPtr.Zero, (int)Program.ShowMessage, IntPtr.Zero, IntPtr.Zero) });
                Assert.Equal(FormWindowState.Minimized, form.WindowState);
                // LParam 1 comes from a preview caller, which matches this form, so it is restored
                // to Normal.
                wndProc.Invoke(form, new object[] { Message.Create(IntPtr.Zero, (int)Program.ShowMessage, IntPtr.Zero, new IntPtr(1)) });
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            }
        }
    }
}
