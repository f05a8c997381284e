/*
 * Presents one scheduled action as a list-view row, turning its enabled flag, its worker's state
 * and next timeout, its repeat period and its remaining count into display strings. Each getter
 * reads the action and its worker afresh, so the view changes only when UpdateDisplay raises
 * PropertyChanged. ActionDone is shaped as an event handler: it records in InError whether the
 * finished run carried an exception, then triggers that refresh.
 */
namespace ObvaRo.Scheduler
{
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.Text;
    using static ScheduledActionWorker;


    public class ScheduledActionListViewData : INotifyPropertyChanged
    {
        protected ScheduledAction scheduledAction;
        protected Scheduler parent;


        public ScheduledActionListViewData(ScheduledAction scheduledAction, Scheduler parent)
        {
            this.scheduledAction = scheduledAction;
            this.parent = parent;
        }


        public string Name
        {
            get
            {
                return scheduledAction.Name;
            }
        }

        public string NextDate
        {
            get
            {
                if (!scheduledAction.Enabled)
                {
                    return "Not Running";
                }
                // A worker with no next timeout is shown as Completed even if its state is not
                // Completed.
                if (scheduledAction.Worker.WorkerState == WorkerStateEnum.Completed || !scheduledAction.Worker.NextTimeout().HasValue)
                {
                    return "Completed";
                }
                return scheduledAction.Worker.NextTimeout().Value.ToLongDateString();
            }
        }

        public string NextTime
        {
            get
            {
                if (!scheduledAction.Enabled)
                {
                    return "Not Running";
                }
                if (scheduledAction.Worker.WorkerState == WorkerStateEnum.Completed || !scheduledAction.Worker.NextTimeout().HasValue)
                {
                    return "Completed";
                }
                return scheduledAction.Worker.NextTimeout().Value.ToLongTimeString();
            }
        }

        /// <summary>
        /// The day part is dropped when Days is zero and pluralised above one, e.g. 1 day 2 h 3 min
        /// 4 s gives "1 day - 2h 3m 4s " with its trailing space.
        /// </summary>
        public string RepeatPeriod
        {
            get
            {
                TimeSpan ts = scheduledAction.RepeatPeriod;
                StringBuilder sb = new StringBuilder();
                if (ts.Days == 1)
                {
                    sb.Append(ts.Days + " day - ");
                }
                else if (ts.Days > 1)
                {
                    sb.Append(ts.Days + " days - ");
                }
                sb.Append(ts.Hours + "h ");
                sb.Append(ts.Minutes + "m ");
                sb.Append(ts.Seconds + "s ");
                return sb.ToString();
            }
        }

        public string Remaining
        {
            get
            {
                // When the action repeats indefinitely, the remaining count is not shown.
                if (scheduledAction.RepeatIndefinitely)
                {
                    return "Infinite";
                }
                else
                {
                    return scheduledAction.RemainingActionEvents.ToString();
                }
            }
        }

        public string Enabled
        {
            get
            {
                if(scheduledAction.Enabled)
                {
                    return "Yes";
                }
                else
                {
                    return "No";
                }
            }
        }

        /// <summary>
        /// Only ActionDone sets this flag here; setting it raises no PropertyChanged of its own.
        /// </summary>
        public bool InError { get; set; } = false;


        public ScheduledAction ScheduledAction
        {
            get
            {
                return scheduledAction;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public void UpdateDisplay()
        {
            if (PropertyChanged != null)
            {
                // A null property name tells listeners that every property may have changed, so
                // one call refreshes the whole row.
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }


        public void ActionDone(object sender, EventArgs e)
        {
            // Event args that are not ActionDoneEventArgs give null here and count as a run
            // without error.
            ActionDoneEventArgs adea = e as ActionDoneEventArgs;
            if (adea != null && adea.Exception != null)
            {
                InError = true;
            }
            else
            {
                InError = false;
            }
            // Blocks the thread that raised the event for 250 ms before the row is refreshed.
            Thread.Sleep(250);
            UpdateDisplay();
        }
    }
}
