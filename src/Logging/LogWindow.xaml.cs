/*
 * Shows scheduler log output in the window's rich text box: the constructor hands the log manager
 * a target bound to that box, and closing the window detaches it again.
 */
using System;

using System.Windows;

namespace ObvaRo.Scheduler.Logging {
	/// <summary>
	/// Interaction logic for LogWindow.xaml
	/// </summary>
	public partial class LogWindow : Window {
		SchedulerLogManager schedulerLogManager;
		WpfRichTextBoxTarget rtfBoxLogTarget;

		public LogWindow(SchedulerLogManager schedulerLogManager) {
			this.schedulerLogManager = schedulerLogManager;

			InitializeComponent();

			// This must follow InitializeComponent, because logTextBox exists only after the XAML
			// is loaded.
			this.rtfBoxLogTarget = new WpfRichTextBoxTarget(this.logTextBox);
			schedulerLogManager.StartWindowLogging(this.rtfBoxLogTarget);
		}

		private void WindowClosed(object sender, EventArgs e) {
			schedulerLogManager.StopWindowLogging();
		}
	}
}
