/*
 * Runs the built program as a separate process and checks its exit codes and the state it leaves
 * in the user's LocalApplicationData folder. ProgramState defines the shared collection that keeps
 * these tests from running in parallel with others using that folder. It also gives a store over
 * the same state file the program uses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TelveTix.Tests
{
    /// <summary>Tests that use the program's own state folder, as Program.CreateService() does, never run at once.</summary>
    [CollectionDefinition("Program state", DisableParallelization = true)]
    public sealed class ProgramState
    {
        public static readonly string DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Returns a new StateStore on each call, so each Load reads the file as the other process
        /// left it.
        /// </summary>
        public static StateStore Store() { return new StateStore(Path.Combine(DataFolder, "TelveTix", "AutoShutdown")); }
    }

    /// <summary>The built program, started as a user or the Task Scheduler starts it.</summary>
    [Collection("Program state")]
    public sealed class ProgramTests
    {
        private static int Run(string arguments)
        {
            // UseShellExecute false starts the executable directly from its own folder.
            ProcessStartInfo start = new ProcessStartInfo(Program.Executable, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Program.Executable) };
            using (Process process = Process.Start(start))
            {
                // Fails the test if the program has not exited within 60 seconds, rather than
                // reading an exit code too early.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void UnknownArgumentsExitWithTwo()
        {
            Assert.Equal(2, Run("--unknown"));
        }

        [Fact]
        public void ScheduledRunShutsDownAPendingSchedule()
        {
            string token = Guid.NewGuid().ToString("N"), log = Path.Combine(ProgramState.DataFolder, "TelveTix", "shutdown.log");
            // The target is one second in the past, so the run falls inside its on-time window.
            // The state names this same executable.
            ProgramState.Store().Save(new ScheduleState { Token = token, Phase = "Pending", Seconds = 60, TargetUtc = DateTime.UtcNow.AddSeconds(-1), Executable = Program.Executable });
            // Removes any earlier log, so the single line checked below can only come from this
            // run.
            File.Delete(log);
            Assert.Equal(0, Run("--run-scheduled " + token));
            Assert.Equal("Completed", ProgramState.Store().Load().Phase);
            // Exactly one line holds the arguments of an immediate shutdown.
            Assert.Equal("/s /t 0", File.ReadAllLines(log).Single());
        }
    }
}
