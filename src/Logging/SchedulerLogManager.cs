/*
 * Controls NLog for the scheduler, turning a file target and a log window target on and off while
 * the program runs. Each start or stop reads the global LogManager.Configuration, adds or removes
 * one target with its catch-all rule, and assigns the configuration back so NLog applies it. The
 * two flags turn repeated starts or stops into no-ops. The shared default level sets the level
 * each new rule starts at, and ShowDebugLogOutput changes that level and patches every rule
 * currently configured.
 */
using System.Collections.Generic;

using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using ObvaRo.Scheduler.Options;
using System.Windows.Controls;

namespace ObvaRo.Scheduler.Logging {
	public class SchedulerLogManager {
		private readonly AppOptions options;

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private const string logMessageLayout = "[${date:format=yyyy-MM-dd HH\\:mm\\:ss}] ${level:uppercase=true}: ${message}";

		private NLog.Config.LoggingRule fileLogRule;
		private NLog.Targets.TargetWithLayout fileTarget;

		private NLog.Config.LoggingRule logWindowLoggingRule;

		private bool loggingToFile = false;
		private bool loggingToLogWindow = false;

		private LogLevel defaultLogLevel = LogLevel.Info;

		public SchedulerLogManager(AppOptions options) {
			this.options = options;

			// set up tracing
			System.Diagnostics.Trace.Listeners.Add(new NLog.NLogTraceListener { DefaultLogLevel = NLog.LogLevel.Error});
			RRTrace.sdkTraceSwitch.Level = System.Diagnostics.TraceLevel.Error;
			RRTrace.asyncOutputTraceSwitch.Level = System.Diagnostics.TraceLevel.Error;
			RRTrace.networkTraceSwitch.Level = System.Diagnostics.TraceLevel.Error;

			// The configuration starts empty, so nothing is logged anywhere until one of the Start
			// methods adds a rule.
			LogManager.Configuration = new LoggingConfiguration();
		}

		public bool ShowDebugLogOutput {
			set {
				LogLevel oldLevel = this.defaultLogLevel;
				this.defaultLogLevel = (value)?LogLevel.Debug:LogLevel.Info;

				foreach (LoggingRule rule in LogManager.Configuration.LoggingRules) {
					// LogLevel orders Debug below Info. Switching Debug to Info disables Debug and
					// then enables Info. Switching Info to Debug disables nothing, because Info <
					// Debug is false, and only adds Debug alongside the levels already enabled.
					if (oldLevel < this.defaultLogLevel) {
						rule.DisableLoggingForLevel(oldLevel);
					}
					rule.EnableLoggingForLevel(this.defaultLogLevel);
				}
				// Without this call, loggers that already exist would keep their old level
				// filtering.
				LogManager.ReconfigExistingLoggers();
			}
		}

		public void StartFileLogging() {
			if (loggingToFile) {
				return;
			}

			// The target is built once and reused after a stop. A LogFilename changed later does
			// not reach an existing target. The rule is rebuilt with the current level, as a
			// level set while it was out of the configuration never reached it.
			if (fileTarget == null) {
				fileTarget = new FileTarget {
					FileName = options.LogFilename,
					Layout = logMessageLayout
				};
			}

			// The rule matches every logger name ("*") and passes the current default level and
			// above.
			fileLogRule = new NLog.Config.LoggingRule("*", this.defaultLogLevel, fileTarget);

			LoggingConfiguration config = LogManager.Configuration;
			config.AddTarget("file", fileTarget);
			config.LoggingRules.Add(fileLogRule);
			LogManager.Configuration = config;

			// The message is logged after the rule is live so that it reaches the new file.
			logger.Info("File logging started...");
			loggingToFile = true;
		}

		public void StopFileLogging() {
			if (!loggingToFile) {
				return;
			}

			// The message is logged before the rule is removed, so it is still written to the
			// file.
			logger.Info("File logging terminated.");

			LoggingConfiguration config = LogManager.Configuration;
			config.LoggingRules.Remove(fileLogRule);
			config.RemoveTarget("file");
			LogManager.Configuration = config;

			loggingToFile = false;
		}

		public void StartWindowLogging(TargetWithLayout logWindowTarget) {
			if (loggingToLogWindow) {
				return;
			}

			// Both targets share one layout, so file and window lines look the same.
			logWindowTarget.Layout = logMessageLayout;
			// The window rule is recreated on every start with the current level, like the file
			// rule.
			logWindowLoggingRule = new LoggingRule("*", this.defaultLogLevel, logWindowTarget);

			LoggingConfiguration config = LogManager.Configuration;
			config.AddTarget("logWindow", logWindowTarget);
			config.LoggingRules.Add(logWindowLoggingRule);
			LogManager.Configuration = config;

			loggingToLogWindow = true;
		}

		public void StopWindowLogging() {
			if (!loggingToLogWindow) {
				return;
			}

			LoggingConfiguration config = LogManager.Configuration;
			config.LoggingRules.Remove(logWindowLoggingRule);
			config.RemoveTarget("logWindow");
			LogManager.Configuration = config;

			loggingToLogWindow = false;
		}
	}
}
