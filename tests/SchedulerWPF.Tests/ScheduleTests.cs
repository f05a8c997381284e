/*
 * Exercises the scheduler's events and macros. A ScheduledActionWorker runs its action's macro
 * through a SchedulerState on each DoTimerAction call and reports each run through ActionDone. The
 * static CalculateFirstTimeForEvent picks the first due time, and SchedulerState keeps macro names
 * unique and survives a round trip through the XmlSerializer. Output is checked on the
 * OutputSignals of the device objects that GetObvaRo returns for the devices from
 * TestDevices.Search.
 */
namespace ObvaRo.Scheduler.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using ObvaRo.Macro;
    using Xunit;

    public class ScheduleTests
    {
        [Fact]
        public void AnEventRunsItsMacroOnItsDeviceUntilItsCountRunsOut()
        {
            var device = TestDevices.Search()[0];
            var signal = new SignalAction { IROutputLocation = device };
            var state = new SchedulerState { Rr4ConnectionManager = new Rr4ConnectionManager(false) };
            state.AddMacro(new Macro { Name = "Fade", MacroActions = { signal } });
            // MacroName is "fade" while the macro is "Fade", so the signals counted below also
            // show that the macro lookup ignores case.
            var action = new ScheduledAction { Name = "Evening", Enabled = true, MacroName = "fade", ActionCount = 2, StartDateTime = DateTime.Now.AddHours(-1), RepeatPeriod = TimeSpan.FromMinutes(1) };
            var worker = new ScheduledActionWorker(action, state);
            var done = new List<ActionDoneEventArgs>();
            worker.ActionDone += (s, e) => done.Add((ActionDoneEventArgs)e);

            // Each timer call that runs the macro takes one off ActionCount: 2, then 1, then 0,
            // after which NextTimeout gives null.
            worker.DoTimerAction(null);
            Assert.Equal(1, action.ActionCount);
            worker.DoTimerAction(null);
            Assert.Equal(0, action.ActionCount);
            Assert.Null(worker.NextTimeout());
            // With the count used up, this call neither outputs nor raises ActionDone: the totals
            // below stay at two signals and two done events from this worker.
            worker.DoTimerAction(null);
            // A loaded file may hold repeats with a zero period: the timer fires once only.
            var loaded = new ScheduledActionWorker(new ScheduledAction { Name = "Loaded", Enabled = true, MacroName = "fade", ActionCount = 3, StartDateTime = DateTime.Now.AddHours(1) }, state);
            // Only one of these two calls outputs, so the device ends with three signals: two from
            // the first worker and one from this one, which has no ActionDone handler.
            loaded.DoTimerAction(null);
            loaded.DoTimerAction(null);

            Assert.Equal(new[] { signal, signal, signal }, device.GetObvaRo().OutputSignals);
            Assert.Equal(2, done.Count);
            // A null exception on every done event means that both runs succeeded, not just that
            // they were reported.
            Assert.All(done, d => Assert.Null(d.Exception));
        }

        [Fact]
        public void AMissingMacroDoesNothingAndAMissingDeviceFailsTheRun()
        {
            var device = TestDevices.Search()[0];
            var state = new SchedulerState();
            state.AddMacro(new Macro { Name = "NoDevice", MacroActions = { new SignalAction() } });

            // A macro name with no macro still raises ActionDone, without an exception; had no
            // event been raised, done would be null and this line would fail with a
            // NullReferenceException rather than an assertion.
            Assert.Null(RunOnce(state, "Nothing").Exception);
            Assert.Empty(device.GetObvaRo().OutputSignals);
            // The signal action has no device, and the stub's own exception text does not name the
            // macro, so the test passes only if the reported exception carries the macro name.
            Assert.Contains("NoDevice", RunOnce(state, "NoDevice").Exception.Message);
        }

        [Fact]
        public void AnEventFallsDueAtItsStartOrAtTheNextPeriodBoundary()
        {
            var future = DateTime.Now.AddHours(1);
            // A start that is still ahead is returned unchanged.
            Assert.Equal(future, ScheduledActionWorker.CalculateFirstTimeForEvent(future, TimeSpan.FromMinutes(15)));
            var past = DateTime.Now.AddMinutes(-40);
            // A start 40 minutes back with a 15-minute period passes the boundaries at -25 and -10
            // minutes, so the first time is start plus 45, five minutes ahead.
            Assert.Equal(past.AddMinutes(45), ScheduledActionWorker.CalculateFirstTimeForEvent(past, TimeSpan.FromMinutes(15)));
        }

        [Fact]
        public void TheScheduleFileKeepsTheEventsAndTheMacros()
        {
            var device = TestDevices.Search()[1];
            var state = new SchedulerState();
            state.AddMacro(new Macro { Name = "Lights", MacroActions = { new SignalAction { IROutputLocation = device } } });
            var start = new DateTime(2027, 1, 2, 3, 4, 5);
            // A period of 1 day, 2 hours, 3 minutes and 4 seconds puts a non-zero value in every
            // part, so a part lost in the file shows up.
            state.AddScheduledAction(new ScheduledAction { Name = "Daily", Enabled = true, MacroName = "Lights", StartDateTime = start, RepeatIndefinitely = true, RepeatPeriod = new TimeSpan(1, 2, 3, 4) });
            // The second event leaves Enabled at its default and repeats by count, so both kinds
            // of repeat go through the file.
            state.AddScheduledAction(new ScheduledAction { Name = "Twice", MacroName = "Lights", StartDateTime = start.AddDays(1), ActionCount = 2, RepeatPeriod = TimeSpan.FromHours(1) });

            var serializer = new XmlSerializer(typeof(SchedulerState));
            var file = new StringWriter();
            serializer.Serialize(file, state);
            var loaded = (SchedulerState)serializer.Deserialize(new StringReader(file.ToString()));

            // Each field tuple is boxed, and Assert.Equal compares the two sequences element by
            // element using the tuples' field-wise Equals.
            Func<ScheduledAction, object> fields = a => (a.Name, a.StartDateTime, a.ActionCount, a.RepeatIndefinitely, a.RepeatPeriod, a.Enabled, a.MacroName);
            Assert.Equal(state.Actions.Select(fields), loaded.Actions.Select(fields));
            var macro = Assert.Single(loaded.Macros);
            Assert.Equal("Lights", macro.Name);
            // Only the signal action's IROutputKey is written; the loaded action finds its
            // location by that key among the devices of the latest search, which is why the very
            // same object is expected.
            Assert.Same(device, Assert.IsType<SignalAction>(Assert.Single(macro.MacroActions)).IROutputLocation);
        }

        [Fact]
        public void MacroNamesStayUniqueAndAMacroInUseStays()
        {
            var state = new SchedulerState();
            var fade = new Macro { Name = "Fade" };
            var spare = new Macro { Name = "Spare" };
            state.AddMacro(fade);
            state.AddMacro(spare);
            // xUnit's Assert.Throws<Exception> passes only for that exact type, not for a
            // subclass; "FADE" clashes with "Fade" because names compare without case.
            Assert.Throws<Exception>(() => state.AddMacro(new Macro { Name = "FADE" }));
            var action = new ScheduledAction { Name = "Evening", MacroName = "fade" };
            state.AddScheduledAction(action);

            // The event names this macro "fade", so it may not be removed, while the unused one
            // may.
            Assert.Throws<Exception>(() => state.RemoveMacro(fade));
            state.RemoveMacro(spare);
            Assert.Equal(new[] { fade }, state.Macros);

            // This rewrites only the events' references; the macro itself still carries the name
            // Fade.
            state.UpdateMacroNameRef("Fade", "Dim");
            Assert.Equal("Dim", action.MacroName);
            // Renaming the references to "fade" would clash with the existing macro Fade, so it
            // throws and the event keeps "Dim".
            Assert.Throws<Exception>(() => state.UpdateMacroNameRef("Dim", "fade"));
            Assert.Equal("Dim", action.MacroName);
        }

        /// <summary>
        /// Runs one timer call on a single-shot event and returns the ActionDone arguments it
        /// raised, or null if none was raised.
        /// </summary>
        private static ActionDoneEventArgs RunOnce(SchedulerState state, string macroName)
        {
            var worker = new ScheduledActionWorker(new ScheduledAction { Name = "Once", MacroName = macroName, ActionCount = 1 }, state);
            ActionDoneEventArgs done = null;
            worker.ActionDone += (s, e) => done = (ActionDoneEventArgs)e;
            worker.DoTimerAction(null);
            return done;
        }
    }
}
