/*
 * Acts as an NLog target that renders each event with its layout and appends it as one coloured,
 * regular-weight line to a WPF RichTextBox.
 */
using NLog;
using NLog.Targets;
using System.Windows.Media;
using System.Windows.Controls;

namespace ObvaRo.Scheduler.Logging {
	public class WpfRichTextBoxTarget : TargetWithLayout {
		private readonly RichTextBox logOutputRichTextBox;

		public WpfRichTextBoxTarget(RichTextBox logOutputRichTextBox) {
			this.logOutputRichTextBox = logOutputRichTextBox;
		}

		protected override void Write(LogEventInfo logEvent) {
			string logMessage = this.Layout.Render(logEvent);

			// Trace and Debug are shown green, Info black, Warn blue, and Error and Fatal red.
			if (logEvent.Level <= LogLevel.Debug) {
				WriteLogMessage(logMessage, Brushes.Green);
			} else if (logEvent.Level <= LogLevel.Info) {
				WriteLogMessage(logMessage, Brushes.Black);
			} else if (logEvent.Level == LogLevel.Warn) {
				WriteLogMessage(logMessage, Brushes.Blue);
			} else if (logEvent.Level >= LogLevel.Error) {
				WriteLogMessage(logMessage, Brushes.Red);
			}
		}

		protected void WriteLogMessage(string message, Brush brush) {
			// NLog may call Write on any thread, so the append is marshalled to the box's UI
			// thread, and the caller waits until it has finished.
			logOutputRichTextBox.Dispatcher.Invoke(() => {
				// This empty range at the end of the document receives the new text, so the colour
				// and weight apply to that line only.
				System.Windows.Documents.TextRange appendedText = new System.Windows.Documents.TextRange(logOutputRichTextBox.Document.ContentEnd, logOutputRichTextBox.Document.ContentEnd);
				appendedText.Text = message + "\n";

				appendedText.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, brush);
				appendedText.ApplyPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty, System.Windows.FontWeights.Regular);
			}
			);
		}
	}
}
