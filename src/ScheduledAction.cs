/*
 * Holds one scheduled event's settings and owns the worker that runs it; the worker is created on
 * first use and re-reads these settings whenever CommitToWorker is called.
 */
namespace ObvaRo.Scheduler
{
	using System;

    public class ScheduledAction : IDisposable
    {
	    protected ScheduledActionWorker worker;
        protected int actionCount;

        public ScheduledAction()
        {
            Enabled = false;
            ActionCount = 0;
            RepeatIndefinitely = false;
            RepeatPeriod = TimeSpan.Zero;
            StartDateTime = null;
        }

	    public void Dispose()
	    {
            if (worker != null)
            {
                worker.Dispose();
            }
	    }

        /// <summary>
        /// Passing true marks the worker, so that a past start with a zero period reports that the
        /// event cannot be enabled rather than that it was disabled.
        /// </summary>
        public void CommitToWorker(bool enabledAfterStartup=false)
        {
            if (enabledAfterStartup)
            {
                Worker.EnabledAfterStartup = true;
            }
            Worker.SetupWorker();
        }

        public ScheduledActionWorker Worker
        {
            // The worker is made by Scheduler.CreateWorkerInstance on first access and reused
            // afterwards.
            get { return this.worker ?? (this.worker = Scheduler.CreateWorkerInstance(this)); }
        }

        public bool Enabled { get; set; }
        
        public string Name { get; set; }

        public string MacroName { get; set; }

        public DateTime? StartDateTime { get; set; }

        public bool RepeatIndefinitely { get; set; }

        public TimeSpan RepeatPeriod { get; set; }

        public long RepeatPeriodTicks
        {
            get { return this.RepeatPeriod.Ticks; }
            set { this.RepeatPeriod = new TimeSpan(value); }
        }

        public int ActionCount
        {
            get { return this.actionCount; }
            // Negative counts clamp to 0, so a decrement from 0 by the worker stays at 0.
            set { this.actionCount = value >= 0 ? value : 0; }
        }

        public int RemainingActionEvents
        {
            get { return this.RepeatIndefinitely ? 0 : this.ActionCount; }
        }
    }
}
