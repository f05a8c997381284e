/*
 * Presents the scheduler's settings as typed properties over ConfigValue entries kept under the
 * Scheduler key. The constructor fetches or creates every entry with a default, and each property
 * reads and writes its entry directly. HoldConnectionsOpen is the only setting that raises an
 * event, and it does so only when its value really changes.
 */
using ObvaRo.Config;
using System;

namespace ObvaRo.Scheduler.Options {
	public class AppOptions {
		public const string schedulerRegKeyName = "Scheduler";
		/// <summary>
		/// The default state file sits under the user's local application data folder.
		/// </summary>
		public static string defaultActionFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ObvaRo\\Scheduler\\SchedulerSettings.xml";

		protected const string actionFileKeyName			= "ActionFile";
		protected ConfigValue actionFileRK;

		protected const string hideOnMinKeyName				= "HideOnMinimize";
		protected ConfigValue hideOnMinRK;

		protected const string holdConnOpenKeyName			= "HoldIrNetBoxConnsOpen";
		protected ConfigValue holdConnOpenRK;

		protected const string logToFileKeyName				= "LogToFile";
		protected ConfigValue logToFileRK;

		protected const string logFilenameKeyName			= "LogFilename";
		/// <summary>
		/// The default log file sits on the user's desktop.
		/// </summary>
		public static string defaultLogFile					= Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\SchedulerLog.log";
		protected ConfigValue logFilenameRK;

		protected const string showDebuglogOuptutKeyName	= "ShowDebugLogOutput";
		protected ConfigValue showDebuglogOuptutRK;

		public event EventHandler ConnSettingChanged;

		public AppOptions() {
			// An entry that does not exist yet is created with its default. The boolean entries
			// start as the string "False".
			actionFileRK	= Configuration.Provider.GetOrCreateValue(schedulerRegKeyName, actionFileKeyName,		defaultActionFile,	false);
			hideOnMinRK		= Configuration.Provider.GetOrCreateValue(schedulerRegKeyName, hideOnMinKeyName,		"False",			false);
			holdConnOpenRK	= Configuration.Provider.GetOrCreateValue(schedulerRegKeyName, holdConnOpenKeyName,		"False",			false);
			logToFileRK		= Configuration.Provider.GetOrCreateValue(schedulerRegKeyName, logToFileKeyName,		"False",			false);
			logFilenameRK	= Configuration.Provider.GetOrCreateValue(schedulerRegKeyName, logFilenameKeyName,		defaultLogFile,		false);
			showDebuglogOuptutRK = Configuration.Provider.GetOrCreateValue(schedulerRegKeyName, showDebuglogOuptutKeyName, "False",		false);
		}


		public bool HoldConnectionsOpen {
			get {
				return holdConnOpenRK.BooleanValue;
			}
			set {
				// Comparing first means a save that rewrites every option, such as the options
				// dialog's OK, notifies ConnSettingChanged listeners only when this value actually
				// differs.
				if (value == this.HoldConnectionsOpen) {
					return;
				}
				holdConnOpenRK.Value = value;
				ConnSettingChanged?.Invoke(this, new EventArgs());
			}
		}

		public bool HideWhenMin {
			get {
				return hideOnMinRK.BooleanValue;
			}
			set {
				hideOnMinRK.Value = value;
			}
		}

		public string StateFileName {
			get {
				// If the stored name is empty, the default is written back before the value is
				// read.
				if (String.IsNullOrEmpty(actionFileRK.StringValue)) {
					actionFileRK.Value = defaultActionFile;
				}
				return actionFileRK.StringValue;
			}
			set {
				actionFileRK.Value = value;
			}
		}

		public bool LogToFile {
			get {
				return logToFileRK.BooleanValue;
			}
			set {
				logToFileRK.Value = value;
			}
		}

		public string LogFilename {
			get {
				// An empty log filename is reset to the desktop default in the same way as
				// StateFileName.
				if (String.IsNullOrEmpty(logFilenameRK.StringValue)) {
					logFilenameRK.Value = defaultLogFile;
				}
				return logFilenameRK.StringValue;
			}
			set {
				logFilenameRK.Value = value;
			}
		}

		public bool ShowDebugLogOutput {
			get {
				return showDebuglogOuptutRK.BooleanValue;
			}
			set {
				showDebuglogOuptutRK.Value = value;
			}
		}
	}
}
