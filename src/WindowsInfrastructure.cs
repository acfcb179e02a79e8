/*
 * Handles the Windows side of a scheduled power action: a per-user Task Scheduler entry that later
 * starts the program with arguments derived from a ScheduleState, and a controller that carries
 * out the action itself. WindowsTaskRegistry builds the task XML, registers it through the
 * Schedule.Service COM object, and reads it back to check that the registered task still runs the
 * same command at the same instant. It also deletes the task, and both the check and the delete
 * treat a missing task as a normal result. Every COM object it obtains goes into a ComScope, which
 * releases them in reverse order. WindowsPowerController either asks Windows to suspend or runs
 * the system shutdown.exe and checks its result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml;

namespace TelveTix
{
    public enum PowerAction
    {
        Shutdown = 0,
        Sleep = 1,
    }

    public interface IPowerController
    {
        void Execute(PowerAction action);
    }

    /// <summary>Windows Task Scheduler contract. Missing per-user tasks are a normal state, not an error.</summary>
    public interface ITaskRegistry
    {
        void Register(ScheduleState state);
        bool Matches(ScheduleState state);
        void Delete();
    }

    /// <summary>Registers a per-user Windows task with the documented Task Scheduler 2.0 COM contract.</summary>
    public sealed class WindowsTaskRegistry : ITaskRegistry
    {
        public readonly string TaskName;
        /// <summary>
        /// Called both by Register and by Matches, so it must return the same string for the same
        /// state, or Matches reports false for a task this class registered itself.
        /// </summary>
        private readonly Func<ScheduleState, string> arguments;

        public WindowsTaskRegistry(string name, Func<ScheduleState, string> arguments)
        {
            TaskName = name;
            this.arguments = arguments;
        }

        /// <summary>
        /// The SID identifies the current user. It is used both as the task principal and as part
        /// of the default task name. Where the runtime has no Windows SIDs (Mono on Linux), the user
        /// name stands in.
        /// </summary>
        public static string UserSid { get { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } } }
        /// <summary>
        /// Dashes in the SID become underscores, so a SID beginning S-1-5-21 yields a name
        /// beginning TelveTix_AutoPower_S_1_5_21.
        /// </summary>
        public static string DefaultName { get { return "TelveTix_AutoPower_" + UserSid.Replace('-', '_'); } }

        /// <summary>
        /// Writes the task with no XML declaration and no indentation. The single time trigger
        /// starts at TargetUtc, written in invariant culture with a trailing Z, and ends two
        /// minutes later, so a target of 22:00:00Z gives the window 22:00:00Z to 22:02:00Z. With
        /// StartWhenAvailable false, a missed start is not run later, ExecutionTimeLimit caps a run
        /// at three minutes, and DeleteExpiredTaskAfter lets Windows drop the task an hour after it
        /// expires. The working directory is the executable's folder.
        /// </summary>
        public static string BuildXml(ScheduleState state, string userSid, string arguments)
        {
            var xml = new System.Text.StringBuilder();
            using (XmlWriter w = XmlWriter.Create(xml, new XmlWriterSettings(){OmitXmlDeclaration=true, Indent=false}))
            {
                w.WriteStartElement("Task", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                w.WriteAttributeString("version", "1.2");
                w.WriteStartElement("RegistrationInfo");
                w.WriteElementString("Description", "TelveTix 자동 종료·절전 예약. 앱을 닫아도 유지됩니다.");
                w.WriteEndElement();
                w.WriteStartElement("Triggers");
                w.WriteStartElement("TimeTrigger");
                w.WriteElementString("StartBoundary", state.TargetUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
                w.WriteElementString("EndBoundary", state.TargetUtc.AddMinutes(2).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
                w.WriteElementString("Enabled", "true");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("Principals");
                w.WriteStartElement("Principal");
                w.WriteAttributeString("id", "Author");
                w.WriteElementString("UserId", userSid);
                w.WriteElementString("LogonType", "InteractiveToken");
                w.WriteElementString("RunLevel", "LeastPrivilege");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("Settings");
                w.WriteElementString("MultipleInstancesPolicy", "IgnoreNew");
                w.WriteElementString("DisallowStartIfOnBatteries", "false");
                w.WriteElementString("StopIfGoingOnBatteries", "false");
                w.WriteElementString("StartWhenAvailable", "false");
                w.WriteElementString("RunOnlyIfNetworkAvailable", "false");
                w.WriteElementString("AllowStartOnDemand", "true");
                w.WriteElementString("Enabled", "true");
                w.WriteElementString("WakeToRun", "false");
                w.WriteElementString("ExecutionTimeLimit", "PT3M");
                w.WriteElementString("DeleteExpiredTaskAfter", "PT1H");
                w.WriteEndElement();
                w.WriteStartElement("Actions");
                w.WriteAttributeString("Context", "Author");
                w.WriteStartElement("Exec");
                w.WriteElementString("Command", state.Executable);
                w.WriteElementString("Arguments", arguments);
                w.WriteElementString("WorkingDirectory", Path.GetDirectoryName(state.Executable));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return xml.ToString();
        }

        /// <summary>
        /// Sends XML built from the current user's SID and arguments(state), passing the same SID
        /// as the user. The registered task that comes back is added to the scope so that it is
        /// released as well.
        /// </summary>
        public void Register(ScheduleState state)
        {
            using (ComScope scope = new ComScope())
            {
                dynamic folder = OpenFolder(scope);
                scope.Add(folder.RegisterTask(TaskName, BuildXml(state, UserSid, arguments(state)), 6, UserSid, null, 3, null));
            }
        }

        /// <summary>
        /// Returns false when the task is absent or disabled, or when its XML lacks Command,
        /// Arguments or StartBoundary. Otherwise every check must pass: the trigger is not
        /// explicitly disabled, StartBoundary parses and equals TargetUtc, the command equals
        /// Executable ignoring case, and Arguments equals arguments(state) exactly. COM errors
        /// other than not-found propagate.
        /// </summary>
        public bool Matches(ScheduleState state)
        {
            using (ComScope scope = new ComScope())
            {
                dynamic folder = OpenFolder(scope), task;
                try { task = scope.Add(folder.GetTask(TaskName)); }
                catch (FileNotFoundException) { return false; }
                catch (COMException ex) { if (NotFound(ex)) return false; throw; }
                if (!(bool)task.Enabled) return false;
                // A null resolver keeps the loaded task XML from fetching any external resource.
                var xml = new XmlDocument { XmlResolver = null };
                xml.LoadXml((string)task.Xml);
                XmlNamespaceManager ns = new XmlNamespaceManager(xml.NameTable);
                ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                // The t prefix is needed because the task XML uses a default namespace, and
                // unprefixed XPath steps would match nothing.
                XmlNode command = xml.SelectSingleNode("//t:Exec/t:Command", ns), args = xml.SelectSingleNode("//t:Exec/t:Arguments", ns), boundary = xml.SelectSingleNode("//t:TimeTrigger/t:StartBoundary", ns), enabled = xml.SelectSingleNode("//t:TimeTrigger/t:Enabled", ns);
                DateTime parsed;
                // AssumeUniversal together with AdjustToUniversal turns the stored text into a UTC
                // value, so the equality compares exact ticks. Because the written format drops
                // fractions of a second, a TargetUtc of 22:00:00.500 never matches its own stored
                // 22:00:00Z.
                return command != null && args != null && boundary != null
                       && (enabled == null || enabled.InnerText=="true") && DateTime.TryParse(boundary.InnerText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out parsed)
                       && parsed == state.TargetUtc && string.Equals(command.InnerText, state.Executable, StringComparison.OrdinalIgnoreCase) && args.InnerText == arguments(state);
            }
        }

        /// <summary>
        /// Succeeds quietly when the task is already gone, whether that is reported as
        /// FileNotFoundException or as a not-found COMException; other errors propagate.
        /// </summary>
        public void Delete()
        {
            using (ComScope scope = new ComScope())
            {
                dynamic folder = OpenFolder(scope);
                try { folder.DeleteTask(TaskName, 0); }
                catch (FileNotFoundException) { } // final successful state
                catch (COMException ex) { if (!NotFound(ex)) throw; }
            }
        }

        /// <summary>
        /// Only these two HRESULT values count as "task does not exist"; any other COM error is
        /// rethrown by the callers.
        /// </summary>
        private static bool NotFound(COMException ex) { return ex.ErrorCode==unchecked((int)0x80070002) || ex.ErrorCode==unchecked((int)0x80041309); }
        /// <summary>
        /// Resolves the scheduler class, connects without explicit credentials and returns the root
        /// folder. Both the service and the folder are added to the scope, and the method throws
        /// InvalidOperationException when no type can be resolved.
        /// </summary>
        private static dynamic OpenFolder(ComScope scope)
        {
            Type type;
            // Without COM (Mono on Linux) the class of that name in this program stands in, if any.
            try { type = Type.GetTypeFromProgID("Schedule.Service"); }
            catch (NotImplementedException) { type = Type.GetType("Schedule.Service"); }
            if (type == null) throw new InvalidOperationException("Windows 작업 스케줄러를 찾을 수 없습니다.");
            dynamic service = scope.Add(Activator.CreateInstance(type));
            service.Connect();
            return scope.Add(service.GetFolder("\\"));
        }

        private sealed class ComScope : IDisposable
        {
            private readonly System.Collections.Generic.List<object> objects = new System.Collections.Generic.List<object>();
            public object Add(object obj) { objects.Add(obj); return obj; }
            public void Dispose() { for (int i=objects.Count-1;i>=0;i--) if (Marshal.IsComObject(objects[i])) Marshal.FinalReleaseComObject(objects[i]); }
        }
    }

    /// <summary>Native, fixed power operations. The UI never builds an arbitrary process invocation.</summary>
    public sealed class WindowsPowerController : IPowerController
    {
        /// <summary>
        /// Asks shutdown.exe to shut down with a delay of zero seconds.
        /// </summary>
        public static string ShutdownArguments { get { return "/s /t 0"; } }

        public void Execute(PowerAction action)
        {
            if (action == PowerAction.Sleep)
            {
                // The force and disable-wake-event arguments are both false. Windows reports a
                // refused request as a false return, which becomes an exception here.
                if (!Application.SetSuspendState(PowerState.Suspend, false, false))
                    throw new InvalidOperationException("Windows가 절전 요청을 수락하지 않았습니다.");
                return;
            }

            // The full path under the system directory means the program is not looked up through
            // PATH or the working directory. No shell and no window are used.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), ShutdownArguments) { CreateNoWindow=true, UseShellExecute=false };
            using (Process p = Process.Start(info))
            {
                if (p == null) throw new IOException("종료 명령을 시작하지 못했습니다.");
                // Waits at most 15 seconds. A timeout or a nonzero exit code is raised as an
                // exception, with the code included in the message.
                if (!p.WaitForExit(15000)) throw new TimeoutException("Windows 종료 명령의 응답을 확인하지 못했습니다.");
                if (p.ExitCode != 0) throw new InvalidOperationException("Windows 오류 코드 " + p.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
