/*
 * Picks a mode from the command-line arguments: suspend the machine, run one schedule entry by
 * token and return a status code, or open the window, normal or preview. A named mutex keyed by
 * user SID and preview flag allows one window per user and mode. A second launch broadcasts a
 * registered message and exits instead. CreateService builds the state folder, task registry and
 * UTC clock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
namespace TelveTix
{
    internal static class Program
    {
        public static readonly string Executable = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Every instance registers the same string, so the running window and a later launch get
        /// the same message id.
        /// </summary>
        public static readonly uint ShowMessage = RegisterWindowMessage("TelveTix.AutoShutdown.Show.1.2");
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--sleep-now")
            {
                return Application.SetSuspendState(PowerState.Suspend, false, false) ? 0 : 1;
            }
            if (args.Length == 2 && args[0] == "--run-scheduled")
            {
                // Exit codes: 0 when RunScheduled returns true, 2 when it returns false, 3 on any
                // exception.
                try { return CreateService().RunScheduled(args[1], new WindowsPowerController()) ? 0 : 2; }
                catch { return 3; }
            }
            bool preview = args.Length == 1 && args[0] == "--preview";
            // Any other argument list returns 2 before a mutex or window is created.
            if (args.Length > 0 && !preview) return 2;
            bool created;
            using (var ownership = new Mutex(true, "Local\\TelveTix.AutoShutdown.UI." + WindowsTaskRegistry.UserSid + (preview ? ".Preview" : ""), out created))
            {
                // 0xffff is HWND_BROADCAST, and lparam 1 marks a launch that asked for preview.
                if (!created) { PostMessage(new IntPtr(0xffff), ShowMessage, IntPtr.Zero, new IntPtr(preview ? 1 : 0)); return 0; }
                try
                {
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                    Application.ThreadException += (sender, e) => MessageBox.Show(e.Exception.Message, "TelveTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Run(new MainForm(preview));
                }
                finally
                {
                    ownership.ReleaseMutex();
                }
            }
            return 0;
        }
        public static ScheduleService CreateService()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveTix", "AutoShutdown");
            // The argument string matches the --run-scheduled branch of Main, so each registered
            // task relaunches this executable with its entry's token.
            var registry = new WindowsTaskRegistry(WindowsTaskRegistry.DefaultName, s => "--run-scheduled " + s.Token);
            return new ScheduleService(new StateStore(root), registry, Executable, () => DateTime.UtcNow);
        }
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern uint RegisterWindowMessage(string message);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
    }
}
