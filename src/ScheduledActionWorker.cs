/*
 * Drives one ScheduledAction from a System.Threading.Timer. UpdateTimer works out the first or
 * next firing time from the start time and repeat period. DoTimerAction counts down the remaining
 * actions, advances the state from BeforeFirstEvent through DoingRepeat to Completed, and runs the
 * named macro. SetupWorker must be called to arm the timer, and each call restarts from
 * BeforeFirstEvent. Every finished run, whether it failed or not, is reported through ActionDone.
 */
using System.Windows;

namespace ObvaRo.Scheduler
{
	using System;
    using System.Linq;
    using System.Threading;
    using System.Windows.Controls;
    using NLog;

    public class ScheduledActionWorker
    {
        public enum WorkerStateEnum
        {
            BeforeFirstEvent,
            DoingRepeat,
            Completed
        }
        
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public event EventHandler ActionDone;
        public bool EnabledAfterStartup { get; set; }

        protected Timer timer;
        protected ScheduledAction action;
        private readonly object timerActionLock = new object();
        private readonly SchedulerState schedulerState;
        protected DateTime nextTimeout;

        public ScheduledActionWorker(ScheduledAction action, SchedulerState schedulerState)
        {
            this.action = action;
            this.schedulerState = schedulerState;
            // The timer is created stopped and only armed by SetupWorker.
            this.timer = new Timer(this.DoTimerAction);
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            this.WorkerState = WorkerStateEnum.BeforeFirstEvent;
        }

	    public void Dispose()
	    {
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            this.timer.Dispose();
	    }
        
        /// <summary>
        /// Moves to DoingRepeat on the first firing and to Completed when the count runs out or
        /// scheduling cannot continue; SetupWorker resets it to BeforeFirstEvent.
        /// </summary>
        protected internal WorkerStateEnum WorkerState { get; protected set; }

        public DateTime? NextTimeout()
        {
            // A start still in the future is reported directly; after that, the cached nextTimeout
            // is returned while actions remain, and null once none do.
            if (this.action.StartDateTime > DateTime.Now)
            {
                return this.action.StartDateTime;
            }
            if (this.action.RepeatIndefinitely || this.action.ActionCount > 0)
            {
                return this.nextTimeout;
            }
            return null;
        }

        public void SetupWorker()
        {
            this.WorkerState = WorkerStateEnum.BeforeFirstEvent;
            this.UpdateTimer();
        }

        protected void UpdateTimer()
        {
            // Missing start, zero remaining actions or a zero period after the first run (the timer
            // fires only once) forces Completed before the enabled check.
            if (action.StartDateTime == null || !action.RepeatIndefinitely && action.ActionCount == 0
                || this.WorkerState == WorkerStateEnum.DoingRepeat && action.RepeatPeriod.Ticks == 0)
            {
                this.WorkerState = WorkerStateEnum.Completed; // Make sure it's been completed
            }
            // A disabled action stops the timer but keeps its state, so enabling it again needs
            // another SetupWorker call.
            if (!action.Enabled)
            {
                this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            switch (this.WorkerState)
            {
                case WorkerStateEnum.BeforeFirstEvent:
                    // Manage timer start
                    if (action.StartDateTime < DateTime.Now)
                    {
                        // Event scheduled in the past!
                        if (action.RepeatPeriod.Ticks == 0)
                        {
                            // Non repeating event in the past! Disable it
                            action.Enabled = false;
                            string msg, title;
                            // EnabledAfterStartup, set through CommitToWorker(true), picks the
                            // wording; either way the action is left disabled and this call
                            // returns without changing the timer.
                            if (this.EnabledAfterStartup)
                            {
                                title = "Cannot enable device";
                                msg =  "Can't have a 0 repeat period for an event with a start time in the past. Please edit the event to enable.";
                            }
                            else
                            {
                                title = "Event disabled";
                                msg = "At least one event has been disabled because it has a 0 repeat period with a start time in the past. Please edit the event to enable again.";
                            }
                            System.Windows.Forms.MessageBox.Show(msg, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                            return;
                        }
                    }
                    // Example: start 09:00, period 15 minutes and now 09:40 give 09:45;
                    // occurrences missed before now are not deducted from ActionCount.
                    var nt = CalculateFirstTimeForEvent(this.action.StartDateTime.Value, this.action.RepeatPeriod);
                    this.nextTimeout = nt;
                    long curRepInt = Timeout.Infinite;
                    string repIntervalStr = "Not used";
                    // With one action left there is no period, so the timer fires once and stops.
                    if (action.RemainingActionEvents > 1 || action.RepeatIndefinitely)
                    {
                        curRepInt = (long)this.action.RepeatPeriod.TotalMilliseconds;
                        repIntervalStr = String.Format("{0:F2}s", curRepInt / 1000.0);
                    }
                    // The due time is the number of milliseconds until nt, and the period is the
                    // repeat in milliseconds, or Infinite for a single firing.
                    this.timer.Change((long) ((nt - DateTime.Now).TotalMilliseconds), curRepInt);
                    logger.Debug("[{0}] Timer started - Next timeout: {1:HH.mm.ss}, Repeat interval={2}", this.action.Name, nt, repIntervalStr);
                    break;
                case WorkerStateEnum.DoingRepeat:
                    // The timer already repeats by itself, so only the reported next time is
                    // refreshed here.
                    this.nextTimeout = CalculateNextTimeout(this.action.StartDateTime.Value, this.action.RepeatPeriod);
                    break;
                case WorkerStateEnum.Completed:
                    logger.Debug("[{0}] Timer stopped.", this.action.Name);
                    this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                    break;
            }
        }

        public void DoTimerAction(object state)
        {
            lock (this.timerActionLock)
            {
                // Late callbacks after completion do nothing; the lock serialises callbacks, which
                // may arrive on different thread-pool threads.
                if (WorkerState == WorkerStateEnum.Completed)
                {
                    return;
                }
                if (!this.action.RepeatIndefinitely)
                {
                    // Example: an ActionCount of 3 goes to 2, 1 and then 0, and the third firing
                    // marks Completed yet still runs its macro.
                    this.action.ActionCount--;
                    if (action.ActionCount <= 0)
                    {
                        WorkerState = WorkerStateEnum.Completed;
                    }
                }
                if (WorkerState == WorkerStateEnum.BeforeFirstEvent)
                {
                    WorkerState = WorkerStateEnum.DoingRepeat;
                }
                // Updating first settles the next time, or stops the timer, before the macro
                // starts running under the lock.
                this.UpdateTimer();
                ExecuteMacro(action.MacroName);
            }
        }

        private void ExecuteMacro(string macroName)
        {
            Exception ex = null;
            try
            {
                logger.Info("[{0}] Executing macro: '{1}'. {2}", this.action.Name, macroName, action.RepeatIndefinitely ? "Indefinite repeats." : String.Format("{0} repeats remaining.", action.ActionCount));
                if (macroName == null)
                {
                    logger.Warn("Macro name has not been set for action {0}", this.action.Name);
                    return;
                }
                // The first macro whose name matches case-insensitively is used.
                var macro = this.schedulerState.Macros.FirstOrDefault(m => m.Name.Equals(macroName, StringComparison.InvariantCultureIgnoreCase));
                if (macro == null)
                {
                    logger.Error("[{0}] Macro of name '{1}' doesn't exist.", this.action.Name, macroName);
                    return;
                }
                if(this.schedulerState.Rr4ConnectionManager != null)
                {
                    this.schedulerState.Rr4ConnectionManager.CheckConnection(macro);
                }
                macro.Execute();
            }
            catch (Exception e)
            {
                // Failures are logged and wrapped with the macro name so that the ActionDone
                // handler sees them; they are not rethrown.
                ex = new Exception(String.Format("Problem executing macro {0}: {1}", macroName, e.Message), e);
                logger.Error(e);
            }
            finally
            {
                // ActionDone is raised on every call, including the early returns for a missing
                // name or macro, with a null Exception in those cases.
                this.OnActionDone(ex);
            }
        }
        
        protected void OnActionDone(Exception ex)
        {
            if (this.ActionDone == null)
            {
                return;
            }
            // Handlers run synchronously on the timer callback's thread while the worker lock is
            // held.
            this.ActionDone(this, new ActionDoneEventArgs {Exception = ex});
        }

        public static DateTime CalculateFirstTimeForEvent(DateTime startDateTime, TimeSpan repeatPeriod)
        {
            // A future start is returned as it stands; only a past start is moved on to the next
            // period boundary.
            if (startDateTime > DateTime.Now)
            {
                return startDateTime;
            }
            return CalculateNextTimeout(startDateTime, repeatPeriod);
        }

        public static DateTime CalculateNextTimeout(DateTime startDateTime, TimeSpan repeatPeriod)
        {
            // Integer division counts the whole periods since the start; for example, start 09:00,
            // period 1 hour and now 11:30 give 2 periods done and a result of 12:00. The period
            // must be non-zero.
            var numRepeatsDone = (DateTime.Now - startDateTime).Ticks / repeatPeriod.Ticks;
            return startDateTime + new TimeSpan((numRepeatsDone + 1) * repeatPeriod.Ticks);
        }
    }
}
