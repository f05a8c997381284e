/*
 * Checks the scheduler's settings, which live in the current user's registry. AppOptions values
 * written by one instance are read by another. The connection-holding option drives
 * Rr4ConnectionManager through ConnSettingChanged, SchedulerLogManager starts and stops NLog file
 * output, and CheckRegKey.DoCheck moves settings from the old key. Because the registry outlives
 * each test, the tests that need a known start delete the new key first.
 */
namespace ObvaRo.Scheduler.Tests
{
    using System;
    using System.IO;
    using Microsoft.Win32;
    using NLog;
    using ObvaRo.Macro;
    using ObvaRo.Scheduler.Logging;
    using ObvaRo.Scheduler.Options;
    using Xunit;

    public class SettingsTests
    {
        private const string NewKey = @"Software\ObvaRo\Scheduler";
        private const string OldKey = @"Software\ObvaRo\Schedular";

        [Fact]
        public void OptionsAreReadBackAndAnEmptyStateFileReadsAsTheDefault()
        {
            Registry.CurrentUser.DeleteSubKeyTree(NewKey, false);
            // This instance is thrown away: setting its properties stores them, and the next
            // instance reads them back.
            new AppOptions { LogFilename = "/tmp/scheduler.log", HideWhenMin = true, StateFileName = "" };

            var options = new AppOptions();
            Assert.Equal("/tmp/scheduler.log", options.LogFilename);
            Assert.True(options.HideWhenMin);
            // An empty state file name reads back as the default file, not as empty text.
            Assert.Equal(AppOptions.defaultActionFile, options.StateFileName);

            var raised = 0;
            options.ConnSettingChanged += (s, e) => raised++;
            // With the key freshly cleared, only the change to true raises ConnSettingChanged,
            // once.
            options.HoldConnectionsOpen = false;
            Assert.Equal(0, raised);
            options.HoldConnectionsOpen = true;
            Assert.Equal(1, raised);
        }

        [Fact]
        public void HeldConnectionsStayOpenUntilHoldingIsTurnedOff()
        {
            var devices = TestDevices.Search();
            var macro = new Macro { Name = "Both", MacroActions = { new SignalAction { IROutputLocation = devices[0] }, new SignalAction { IROutputLocation = devices[1] } } };
            var options = new AppOptions { HoldConnectionsOpen = true };
            var manager = new Rr4ConnectionManager(options.HoldConnectionsOpen);
            // The manager hears the option only through this handler, so the later switch to false
            // reaches it.
            options.ConnSettingChanged += manager.OptionsIrNetBoxConnSettingChanged;

            // After the second check each device still has one Connect: the held connections are
            // reused, not reopened.
            manager.CheckConnection(macro);
            manager.CheckConnection(macro);
            Assert.All(devices, d => Assert.True(d.GetObvaRo().IsConnected()));
            Assert.All(devices, d => Assert.Equal(1, d.GetObvaRo().Connections));

            // Turning holding off closes both held connections at once, through
            // ConnSettingChanged.
            options.HoldConnectionsOpen = false;
            Assert.All(devices, d => Assert.False(d.GetObvaRo().IsConnected()));
            // With holding off, a check leaves no connection open afterwards.
            manager.CheckConnection(macro);
            Assert.All(devices, d => Assert.False(d.GetObvaRo().IsConnected()));
        }

        [Fact]
        public void FileLoggingWritesInfoAndDebugOnlyWhenAskedAndStops()
        {
            // A unique file name keeps one run from reading another run's log.
            var file = Path.Combine(Path.GetTempPath(), "scheduler-" + Guid.NewGuid() + ".log");
            var manager = new SchedulerLogManager(new AppOptions { LogFilename = file });
            var logger = LogManager.GetLogger("Test");

            manager.StartFileLogging();
            logger.Info("first info");
            logger.Debug("hidden debug");
            manager.ShowDebugLogOutput = true;
            logger.Debug("shown debug");
            manager.ShowDebugLogOutput = false;
            logger.Debug("hidden again");
            manager.StopFileLogging();
            logger.Info("after the stop");

            // Lines appear as "LEVEL: message", and the single "hidden" check covers both debug
            // lines written while debug output was off.
            var text = File.ReadAllText(file);
            Assert.Contains("INFO: first info", text);
            Assert.Contains("DEBUG: shown debug", text);
            Assert.DoesNotContain("hidden", text);
            Assert.DoesNotContain("after the stop", text);
        }

        [Fact]
        public void OldSettingsMoveToTheNewKeyUnlessItExists()
        {
            Registry.CurrentUser.DeleteSubKeyTree(NewKey, false);
            // Values are stored as text, so the copied value is compared with the string "True".
            Registry.CurrentUser.CreateSubKey(OldKey).SetValue("LogToFile", "True");
            ObvaRo.Scheduler.CheckRegKey.DoCheck();
            Assert.Null(Registry.CurrentUser.OpenSubKey(OldKey));
            Assert.Equal("True", Registry.CurrentUser.OpenSubKey(NewKey).GetValue("LogToFile"));

            // Now the new key exists, so the old value is not copied over, yet the old key is
            // still removed.
            Registry.CurrentUser.CreateSubKey(OldKey).SetValue("LogToFile", "False");
            ObvaRo.Scheduler.CheckRegKey.DoCheck();
            Assert.Null(Registry.CurrentUser.OpenSubKey(OldKey));
            Assert.Equal("True", Registry.CurrentUser.OpenSubKey(NewKey).GetValue("LogToFile"));
        }
    }
}
