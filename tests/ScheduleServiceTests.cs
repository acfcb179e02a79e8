/*
 * Each test builds new ScheduleService objects over one StateStore in a fresh temporary folder and
 * one task registry with a unique task name. Each call therefore sees what the previous call
 * saved. The clock is the mutable now field, which tests move to hit or miss the run window. Power
 * records requested actions and can be made to fail. BrokenRegistry throws on Register and Delete
 * and matches nothing. Dispose removes the task and the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TelveTix.Tests
{
    /// <summary>
    /// ScheduleService and StateStore in a temporary folder, with an injected clock and a test power
    /// controller; the task registry is the real one on the Task Scheduler stand-in.
    /// </summary>
    public sealed class ScheduleServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "telvetix-" + Guid.NewGuid().ToString("N"));
        private readonly StateStore store;
        /// <summary>
        /// The lambda builds the task's command-line arguments from the state's token.
        /// </summary>
        private readonly WindowsTaskRegistry registry = new WindowsTaskRegistry("TelveTixTest_" + Guid.NewGuid().ToString("N"), s => "--run-scheduled " + s.Token);
        private readonly Power power = new Power();
        /// <summary>
        /// The 300 milliseconds show how Schedule rounds the target up to a whole second.
        /// </summary>
        private DateTime now = new DateTime(2026, 12, 13, 10, 0, 5, 300, DateTimeKind.Utc);

        public ScheduleServiceTests() { store = new StateStore(folder); }

        /// <summary>
        /// Delete is called even when a test already deleted the task, which the registry test
        /// shows is allowed.
        /// </summary>
        public void Dispose() { registry.Delete(); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        private ScheduleService Service(ITaskRegistry tasks = null)
        {
            // The clock lambda reads now at call time, so later changes to now apply to services
            // created earlier.
            return new ScheduleService(store, tasks ?? registry, typeof(ScheduleService).Assembly.Location, () => now);
        }

        [Fact]
        public void ScheduleRegistersAPendingTaskThatReadShows()
        {
            ScheduleState scheduled = Service().Schedule(PowerAction.Sleep, 60);
            Assert.Equal("Pending", scheduled.Phase);
            Assert.Equal(32, scheduled.Token.Length);
            // 10:00:05.3 plus a minute, rounded up to the whole second.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 1, 6, DateTimeKind.Utc), scheduled.TargetUtc);
            // A new service still reports the schedule, because it lives only in the store and the
            // registry.
            ScheduleState read = Service().Read();
            Assert.True(read.Pending);
            Assert.Equal(scheduled.Token, read.Token);
            Assert.Equal("", read.Error);
        }

        [Fact]
        public void ScheduleIsRefusedOutOfRangeAndWhileAMatchingTaskIsPending()
        {
            // 59 and 86401 lie just outside the accepted range of 60 to 86400 seconds.
            Assert.Throws<ArgumentOutOfRangeException>(() => Service().Schedule(PowerAction.Shutdown, 59));
            Assert.Throws<ArgumentOutOfRangeException>(() => Service().Schedule(PowerAction.Shutdown, 86401));
            ScheduleState first = Service().Schedule(PowerAction.Shutdown, 600);
            // A second schedule is refused while the first is Pending and its task still matches.
            Assert.Throws<InvalidOperationException>(() => Service().Schedule(PowerAction.Sleep, 600));
            // Once its task is gone, the pending state no longer blocks a new schedule.
            registry.Delete();
            Assert.NotEqual(first.Token, Service().Schedule(PowerAction.Sleep, 600).Token);
        }

        [Fact]
        public void FailedRegistrationWritesThePreviousStateBack()
        {
            ScheduleState previous = Service().Schedule(PowerAction.Shutdown, 600);
            // The registry's exception passes through unchanged. The store then still holds the
            // earlier token.
            Exception error = Assert.Throws<InvalidOperationException>(() => Service(new BrokenRegistry()).Schedule(PowerAction.Sleep, 600));
            Assert.Equal("broken", error.Message);
            Assert.Equal(previous.Token, store.Load().Token);
        }

        [Fact]
        public void CancelMarksCancelledAndDeletesTheTask()
        {
            ScheduleState scheduled = Service().Schedule(PowerAction.Shutdown, 600);
            Assert.Equal("Cancelled", Service().Cancel(scheduled.Token).Phase);
            Assert.Equal("Cancelled", store.Load().Phase);
            Assert.False(registry.Matches(scheduled));
        }

        [Fact]
        public void CancelNeedsTheCurrentTokenAndStaysCancelledWhenDeletingFails()
        {
            ScheduleState scheduled = Service().Schedule(PowerAction.Shutdown, 600);
            // Thirty-two zeros have the right length but are not the current token, so Cancel
            // throws and the state stays Pending.
            Assert.Throws<InvalidOperationException>(() => Service().Cancel(new string('0', 32)));
            Assert.True(store.Load().Pending);
            // Deleting the task fails, yet Cancel does not throw. The phase becomes Cancelled and
            // the failure text is saved in Error.
            Service(new BrokenRegistry()).Cancel(scheduled.Token);
            Assert.Equal("Cancelled", store.Load().Phase);
            Assert.Contains("broken", store.Load().Error);
        }

        [Fact]
        public void RunScheduledExecutesOnceOnTime()
        {
            ScheduleState scheduled = Service().Schedule(PowerAction.Sleep, 60);
            now = scheduled.TargetUtc.AddSeconds(1);
            Assert.True(Service().RunScheduled(scheduled.Token, power));
            Assert.Equal(PowerAction.Sleep, Assert.Single(power.Calls));
            Assert.Equal("Completed", store.Load().Phase);
            // The state is already Completed, so the same token runs nothing and Power gets no
            // second call.
            Assert.False(Service().RunScheduled(scheduled.Token, power));
            Assert.Single(power.Calls);
        }

        [Fact]
        public void RunScheduledRefusesAnotherTokenAnEarlyStartAndALateOne()
        {
            ScheduleState scheduled = Service().Schedule(PowerAction.Shutdown, 60);
            now = scheduled.TargetUtc;
            // A wrong token is refused even at the exact target time.
            Assert.False(Service().RunScheduled(new string('0', 32), power));
            now = scheduled.TargetUtc.AddSeconds(-1);
            // One second early is refused and leaves the state Pending.
            Assert.False(Service().RunScheduled(scheduled.Token, power));
            Assert.True(store.Load().Pending);
            // Ninety-one seconds late is past the window, so the run is refused and the state
            // becomes Expired. Earlier tests show the target second itself is on time.
            now = scheduled.TargetUtc.AddSeconds(91);
            Assert.False(Service().RunScheduled(scheduled.Token, power));
            Assert.Equal("Expired", store.Load().Phase);
            Assert.Empty(power.Calls);
        }

        [Fact]
        public void RunScheduledRecordsAFailedPowerCall()
        {
            ScheduleState scheduled = Service().Schedule(PowerAction.Shutdown, 60);
            now = scheduled.TargetUtc;
            // Execute records the action before throwing, so RunScheduled returns false and saves
            // Failed with the message.
            power.Failure = new InvalidOperationException("refused");
            Assert.False(Service().RunScheduled(scheduled.Token, power));
            ScheduleState saved = store.Load();
            Assert.Equal("Failed", saved.Phase);
            Assert.Contains("refused", saved.Error);
        }

        [Fact]
        public void ReadReportsMissingTaskExpiredScheduleAndMovedExecutable()
        {
            ScheduleState scheduled = Service().Schedule(PowerAction.Shutdown, 600);
            // With the task gone, Read reports Missing for the still-pending state.
            registry.Delete();
            Assert.Equal("Missing", Service().Read().Phase);
            store.Save(scheduled);
            // Past the window, Read reports Expired even though the task is still gone, and it
            // saves that phase.
            now = scheduled.TargetUtc.AddSeconds(91);
            Assert.Equal("Expired", Service().Read().Phase);
            Assert.Equal("Expired", store.Load().Phase);

            now = scheduled.TargetUtc;
            // A path that does not exist, with a task registered to match it. Read stays Pending
            // but returns a warning that is not saved to the store.
            scheduled.Executable = Path.Combine(folder, "moved.exe");
            store.Save(scheduled);
            registry.Register(scheduled);
            ScheduleState read = Service().Read();
            Assert.True(read.Pending);
            Assert.NotEqual("", read.Error);
            Assert.Equal("", store.Load().Error);
        }

        [Theory]
        [InlineData("<AutoShutdown schema=\"1\" action=\"Shutdown\" />")]
        [InlineData("<AutoShutdown schema=\"2\" action=\"Reboot\" />")]
        [InlineData("<AutoShutdown schema=\"2\" action=\"Shutdown\" phase=\"Pending\" token=\"short\" targetUtc=\"2026-12-13T10:00:00Z\" />")]
        [InlineData("<AutoShutdown schema=\"2\" action=\"Shutdown\" phase=\"Pending\" token=\"0123456789abcdef0123456789abcdef\" />")]
        public void LoadRejectsAWrongSchemaABadActionOrADamagedPendingState(string xml)
        {
            Directory.CreateDirectory(folder);
            // Writes the raw XML straight to the store's file, bypassing Save.
            File.WriteAllText(store.FilePath, xml);
            Assert.Throws<IOException>(() => store.Load());
        }

        [Fact]
        public void RegisteredTaskMatchesOnlyItsOwnStateUntilDeleted()
        {
            // The target is cut to a whole second, like every target Schedule produces.
            ScheduleState state = new ScheduleState { Token = Guid.NewGuid().ToString("N"), Phase = "Pending", TargetUtc = now.AddTicks(-now.Ticks % TimeSpan.TicksPerSecond), Executable = "/opt/TelveTix.exe" };
            registry.Register(state);
            Assert.True(registry.Matches(state));
            // Each of the three states below differs in one field only: target, token or
            // executable. Each one fails to match.
            Assert.False(registry.Matches(new ScheduleState { Token = state.Token, TargetUtc = state.TargetUtc.AddSeconds(1), Executable = state.Executable }));
            Assert.False(registry.Matches(new ScheduleState { Token = new string('0', 32), TargetUtc = state.TargetUtc, Executable = state.Executable }));
            Assert.False(registry.Matches(new ScheduleState { Token = state.Token, TargetUtc = state.TargetUtc, Executable = "/opt/Other.exe" }));
            registry.Delete();
            Assert.False(registry.Matches(state));
            // A second Delete after the task is gone must not throw.
            registry.Delete();
        }

        private sealed class Power : IPowerController
        {
            public readonly List<PowerAction> Calls = new List<PowerAction>();
            public Exception Failure;
            /// <summary>
            /// The action is recorded before any throw, so a failing call still appears in Calls.
            /// </summary>
            public void Execute(PowerAction action) { Calls.Add(action); if (Failure != null) throw Failure; }
        }

        private sealed class BrokenRegistry : ITaskRegistry
        {
            public void Register(ScheduleState state) { throw new InvalidOperationException("broken"); }
            /// <summary>
            /// Returning false makes the service treat any registered task as absent.
            /// </summary>
            public bool Matches(ScheduleState state) { return false; }
            public void Delete() { throw new InvalidOperationException("broken"); }
        }
    }
}
