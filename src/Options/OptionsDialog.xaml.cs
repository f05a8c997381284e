/*
 * Provides a modal dialog that edits AppOptions. The constructor copies the current values into
 * the controls, and OK writes all five back and closes with DialogResult true. Cancel closes with
 * false and writes nothing. The log filename box, its browse button and the debug checkbox are
 * enabled only while log-to-file is checked.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObvaRo.Scheduler.Options {
	/// <summary>
	/// Interaction logic for OptionsDialog.xaml
	/// </summary>
	public partial class OptionsDialog : Window {
		private readonly AppOptions options;

		public OptionsDialog(AppOptions options) {
			this.options = options;
			this.InitializeComponent();

			this.connOpenCheckBox.IsChecked		= options.HoldConnectionsOpen;
			this.hideWhenMinCheckBox.IsChecked	= options.HideWhenMin;
			this.logToFileCheckBox.IsChecked	= options.LogToFile;
			this.logFilenameTextBox.Text		= options.LogFilename;
			this.debugLogCheckBox.IsChecked		= options.ShowDebugLogOutput;

			SetLogWidgetState();
		}

		private void SetLogWidgetState() {
			// This runs after the controls are filled and on every checkbox change, so the log
			// widgets follow the log-to-file box.
			this.logFilenameTextBox.IsEnabled = logToFileCheckBox.IsChecked.Value;
			this.selectLogFileButton.IsEnabled = logToFileCheckBox.IsChecked.Value;
			this.debugLogCheckBox.IsEnabled = logToFileCheckBox.IsChecked.Value;
		}


		private void OkButtonClick(object sender, RoutedEventArgs e) {
			options.HideWhenMin				= this.hideWhenMinCheckBox.IsChecked.Value;
			options.HoldConnectionsOpen		= this.connOpenCheckBox.IsChecked.Value;
			options.LogToFile				= this.logToFileCheckBox.IsChecked.Value;
			// The filename is saved even when log-to-file is unchecked.
			options.LogFilename				= this.logFilenameTextBox.Text;
			options.ShowDebugLogOutput		= this.debugLogCheckBox.IsChecked.Value;

			DialogResult = true;
			this.Close();
		}

		private void CancelButtonClick(object sender, RoutedEventArgs e) {
			this.DialogResult = false;
			this.Close();
		}

		private void LogToFileCheckBoxCheckChanged(object sender, RoutedEventArgs e) {
			SetLogWidgetState();
		}

		private void DebugLogCheckBoxCheckChanged(object sender, RoutedEventArgs e) {
			SetLogWidgetState();
		}

		private void SelectLogFileButtonClick(object sender, RoutedEventArgs e) {
			OpenFileDialog fdlg = new OpenFileDialog();
			fdlg.DefaultExt		= ".log";
			fdlg.Filter			= "Log Files (*.log)|*.log|Text Files (*.txt)|*.txt";
			// The chosen log file may not exist yet, so the check for an existing file is turned
			// off.
			fdlg.CheckFileExists = false;

			// ShowDialog returns a nullable bool. Anything other than true leaves the filename
			// text as it was.
			if (fdlg.ShowDialog() != true) {
				return;
			}
			logFilenameTextBox.Text = fdlg.FileName;
		}

	}
}
