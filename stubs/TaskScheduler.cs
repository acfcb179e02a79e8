// Stand-in for the Windows Task Scheduler's COM class "Schedule.Service", compiled into TelveTix.exe
// off Windows, where there is no COM. It keeps each task's XML in a file under
// LocalApplicationData/TaskScheduler, so a later process sees it. It registers, matches and deletes
// tasks; it never starts them.
using System;
using System.IO;
using System.Xml.Linq;

namespace Schedule
{
    public sealed class Service
    {
        private string root;

        public void Connect() { root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler"); }

        public TaskFolder GetFolder(string path) { return new TaskFolder(Path.Combine(root, path.Trim('\\'))); }
    }

    public sealed class TaskFolder
    {
        private readonly string directory;

        public TaskFolder(string directory) { this.directory = directory; }

        /// <summary>Creates the task or replaces one of the same name.</summary>
        public RegisteredTask RegisterTask(string name, string xml, int flags, object user, object password, int logonType, object sddl)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(PathOf(name), xml);
            return new RegisteredTask(xml);
        }

        public RegisteredTask GetTask(string name) { return new RegisteredTask(File.ReadAllText(Existing(name))); }

        public void DeleteTask(string name, int flags) { File.Delete(Existing(name)); }

        private string PathOf(string name) { return Path.Combine(directory, name + ".xml"); }

        /// <summary>A missing task throws FileNotFoundException, as the Windows class reports it.</summary>
        private string Existing(string name)
        {
            string path = PathOf(name);
            if (!File.Exists(path)) throw new FileNotFoundException("The task does not exist.", name);
            return path;
        }
    }

    public sealed class RegisteredTask
    {
        public readonly string Xml;

        public RegisteredTask(string xml) { Xml = xml; }

        /// <summary>A task is enabled unless its settings say otherwise.</summary>
        public bool Enabled
        {
            get
            {
                XNamespace t = "http://schemas.microsoft.com/windows/2004/02/mit/task";
                XElement enabled = XElement.Parse(Xml).Element(t + "Settings")?.Element(t + "Enabled");
                return enabled == null || enabled.Value == "true";
            }
        }
    }
}
