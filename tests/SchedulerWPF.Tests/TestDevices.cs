using Xunit;

// The devices, the settings and the logging configuration are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaRo.Scheduler.Tests
{
    using System;
    using ObvaRo.Util;

    internal static class TestDevices
    {
        /// <summary>
        /// Releases the devices of earlier tests, then searches for an X device and an ObvaRo4.
        /// </summary>
        public static LocationInfo[] Search()
        {
            Environment.SetEnvironmentVariable("OBVARO_DEVICES", "X:1234;4:lab-box");
            RRUtil.DisposeOfAllRedRats();
            return RRUtil.FindRedRats();
        }
    }
}
