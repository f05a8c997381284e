/*
 * Dialog window that loads a ScheduledAction into its controls, validates the user's input when OK
 * is pressed, writes the values back into the same instance and commits it to its worker so the
 * timer is rearmed. The constructor either applies defaults for a new event or copies all stored
 * fields, and both paths fill the macro list from the shared SchedulerState. The repeat count and
 * the indefinite check box decide which period inputs are enabled, and WindowLoaded fills any
 * empty date or time with the current moment.
 */
namespace ObvaRo.Scheduler
{
	using System;
    using System.Linq;
	using System.Windows;
	using ObvaRo.Macro;

	/// <summary>
	/// Interaction logic for EditScheduledAction.xaml
	/// </summary>
	public partial class EditScheduledAction : Window
	{
	    /// <summary>
	    /// The instance being edited; it is changed in place only after every check in
	    /// OkButtonClick has passed.
	    /// </summary>
	    protected ScheduledAction scheduledAction;
        protected Scheduler parent;
        /// <summary>
        /// Shared state supplying the macro list and the existing actions used for the name
        /// uniqueness check.
        /// </summary>
        protected SchedulerState appState;

        public EditScheduledAction(ScheduledAction initSa, bool newEvent, SchedulerState initAppState)
        {
            this.InitializeComponent();
            this.scheduledAction = initSa;
            this.appState = initAppState;
            // Set the GUI to a known state
            if (newEvent)
            {
                Title = "Create New Scheduled Event";
                // A new event keeps any name it was given and otherwise starts as "New Event"; its
                // date and time are left empty for WindowLoaded to fill.
                if (String.IsNullOrEmpty(scheduledAction.Name))
                {
                    scheduledAction.Name = "New Event";
                }
                nameTextBox.Text = scheduledAction.Name;
                enabledCheckBox.IsChecked = true;
                SetMacroComboBox();
            }
            else
            {
                Title = "Edit Scheduled Event";
                SetGUIState();
            }
        }
        
        protected void SetGUIState()
        {    
            nameTextBox.Text = scheduledAction.Name;
            datePicker.Value = this.scheduledAction.StartDateTime;
            TimePicker.Value = this.scheduledAction.StartDateTime;
            enabledCheckBox.IsChecked = scheduledAction.Enabled;
            RepeatCountBox.Value = scheduledAction.ActionCount;
            indefCheckBox.IsChecked = scheduledAction.RepeatIndefinitely;
            // The period is split into its day, hour, minute and second parts; milliseconds are
            // dropped, so 1.5s reads back as 1s.
            repeatDaysBox.Value = scheduledAction.RepeatPeriod.Days;
            repeatHoursBox.Value = scheduledAction.RepeatPeriod.Hours;
            repeatMinsBox.Value = scheduledAction.RepeatPeriod.Minutes;
            repeatSecsBox.Value = scheduledAction.RepeatPeriod.Seconds;
            SetMacroComboBox();
        }

        protected void SetMacroComboBox()
        {
            var macros = appState.Macros;
            // The leading empty entry lets the user pick no macro; a MacroName that is not in the
            // list leaves nothing selected.
            macroComboBox.Items.Add("");
            foreach (var m in macros)
            {
                macroComboBox.Items.Add(m.Name);
            }
            macroComboBox.SelectedItem = scheduledAction.MacroName;
        }

        protected void EnablePeriodInput()
        {
            var repeated = false;
            var repCount = RepeatCountBox.Value ?? 0;
            // Period inputs are enabled only when more than one action will run, either
            // indefinitely or with a count above 1; the null checks let this run while some
            // controls may still be unassigned.
            if ((indefCheckBox != null && indefCheckBox.IsChecked.Value) || repCount > 1)
            {
                repeated = true;
            }
            if (repeatDaysBox != null)
            {
                repeatDaysBox.IsEnabled = repeated;
            }
            if (repeatHoursBox != null)
            {
                repeatHoursBox.IsEnabled = repeated;
            }
            if (repeatMinsBox != null)
            {
                repeatMinsBox.IsEnabled = repeated;
            }
            if (repeatSecsBox != null)
            {
                repeatSecsBox.IsEnabled = repeated;
            }
        }

        void OkButtonClick(object sender, EventArgs e)
        {
            if (!datePicker.Value.HasValue)
            {
                MessageBox.Show("Please enter a start date", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }              
            if (!TimePicker.Value.HasValue)
            {
                MessageBox.Show("Please enter a start time", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrEmpty(nameTextBox.Text.Trim()))
            {
                MessageBox.Show("Please give the scheduled event a name.", "No Name Given", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Names are compared case-insensitively, and the edited action itself is skipped by
            // reference so it can keep its own name.
            if (appState.Actions.Any(a => a.Name.Equals(nameTextBox.Text, StringComparison.InvariantCultureIgnoreCase) && a != scheduledAction))
            {
                MessageBox.Show(String.Format("Event name '{0}' already exists - please select a new name.", nameTextBox.Text), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An empty count box gives null, which passes this check and is then stored as 1
            // below.
            if (RepeatCountBox.Value < 1)
            {
                MessageBox.Show("At least 1 action needs to be scheduled in the event.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            TimeSpan ts;
            try
            {
                // The TimeSpan constructor throws when the combined length exceeds TimeSpan's
                // range, and that is reported to the user as too long.
                ts = new TimeSpan(repeatDaysBox.Value ?? 0, repeatHoursBox.Value ?? 0, repeatMinsBox.Value ?? 0, repeatSecsBox.Value ?? 0);
            }
            catch (ArgumentOutOfRangeException)
            {
                MessageBox.Show("Repeat period is too long - please reduce it.", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var repCount = RepeatCountBox.Value;
            // A zero period with repeats would leave the worker's timer firing once only.
            if (repCount > 1 || indefCheckBox.IsChecked.Value)
            {
                // Need a +ve repeat period
                if (ts.Ticks == 0)
                {
                    MessageBox.Show("Please set a repeat period of greater than 0s.", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            var date = datePicker.Value.Value;
            var time = TimePicker.Value.Value;
            // The date comes from one picker and the time from the other; milliseconds are
            // discarded.
            var dt = new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, time.Second);
            // A start in the past is accepted for indefinite repeats, because the worker then
            // schedules the next period boundary after now.
            if (!indefCheckBox.IsChecked.Value && DateTime.Now > dt)
            {
                MessageBox.Show("First action is in the past - please adjust the start date & time.", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            scheduledAction.StartDateTime = dt;
            scheduledAction.Name = nameTextBox.Text;
            scheduledAction.Enabled = enabledCheckBox.IsChecked.Value;
            scheduledAction.MacroName = (string)macroComboBox.SelectedItem;          
            scheduledAction.ActionCount = repCount ?? 1;
            scheduledAction.RepeatIndefinitely = indefCheckBox.IsChecked.Value;
            scheduledAction.RepeatPeriod = ts;

            if (repCount == 0 && !scheduledAction.RepeatIndefinitely)
            {
                if (MessageBox.Show("No repeats have been set for this scheduled action. Continue?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // Committing resets the worker to its first-event state and rearms or stops its timer
            // before the dialog closes with a true result.
            scheduledAction.CommitToWorker();
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Returns the same instance that was passed to the constructor, edited in place.
        /// </summary>
        public ScheduledAction ScheduledAction
        {
            get { return scheduledAction; }
        }

        private void IndefCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            // Indefinite repeats make the count irrelevant, so its box is disabled while the check
            // box is set.
            this.RepeatCountBox.IsEnabled = !this.indefCheckBox.IsChecked.Value;
            this.EnablePeriodInput();
        }

        private void RepeatCountBoxValueChanged(object sender, EventArgs e)
        {
            this.EnablePeriodInput();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Empty pickers, as for a new event, default to the current date and time.
            if (!datePicker.Value.HasValue)
            {
                datePicker.Value = DateTime.Now;
            }
            if (!TimePicker.Value.HasValue)
            {
                TimePicker.Value = DateTime.Now;
            }
        }
    }
}
