// Stand-in for the ObvaRo SDK's devices. Devices are hardware, so there are no sockets and no USB
// here: the search reports the devices named in the environment variable OBVARO_DEVICES (for
// example "X:1234;4:lab-box", a kind and a name each), and each device only keeps whether it is
// connected and records the signals that it outputs.
namespace ObvaRo
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using ObvaRo.Macro;
    using ObvaRo.ObvaRo4;
    using ObvaRo.Util;

    public enum RRType
    {
        ObvaRo4,
        ObvaRoX
    }

    /// <summary>
    /// Where a device was found; an ObvaRo4 location is a plain LocationInfo.
    /// </summary>
    public class LocationInfo
    {
        public LocationInfo(RRType type, string name)
        {
            RRType = type;
            Name = name;
        }

        public string Name { get; }

        public RRType RRType { get; }

        public static bool IsObvaRo4(RRType type) => type == RRType.ObvaRo4;

        public static bool IsObvaRoX(RRType type) => type == RRType.ObvaRoX;

        public string GetUniqueKey() => RRType + ":" + Name;

        public override string ToString() => RRType + " (" + Name + ")";

        /// <summary>
        /// The same device object for the same key, until the devices are released.
        /// </summary>
        public ObvaRoDevice GetObvaRo() => RRUtil.GetDevice(this);

        protected internal virtual ObvaRoDevice CreateDevice() => new ObvaRo4Device();
    }

    public class ObvaRoDevice
    {
        private bool connected;

        public int Connections { get; private set; }

        public List<SignalAction> OutputSignals { get; } = new List<SignalAction>();

        public bool IsConnected() => connected;

        public void Connect()
        {
            connected = true;
            Connections++;
        }

        public void Disconnect() => connected = false;

        public void Output(SignalAction signal)
        {
            lock (OutputSignals)
            {
                OutputSignals.Add(signal);
            }
        }
    }

    public static class RRTrace
    {
        public static TraceSwitch sdkTraceSwitch = new TraceSwitch("sdkTraceSwitch", "ObvaRo SDK");
        public static TraceSwitch asyncOutputTraceSwitch = new TraceSwitch("asyncOutputTraceSwitch", "ObvaRo asynchronous output");
        public static TraceSwitch networkTraceSwitch = new TraceSwitch("networkTraceSwitch", "ObvaRo network");
    }
}

namespace ObvaRo.ObvaRo4
{
    public interface IObvaRo4
    {
        bool IsConnected();

        void Connect();

        void Disconnect();
    }

    public class ObvaRo4Device : ObvaRoDevice, IObvaRo4
    {
    }
}

namespace ObvaRo.ObvaRo4.StreamIO.X
{
    /// <summary>
    /// An X device is no IObvaRo4 by itself: ObvaRoX.GetInstance wraps it.
    /// </summary>
    public class ObvaRoXUsbDevice : ObvaRoDevice
    {
    }

    public class ObvaRoX : IObvaRo4
    {
        private readonly ObvaRoXUsbDevice device;

        private ObvaRoX(ObvaRoXUsbDevice device)
        {
            this.device = device;
        }

        public static ObvaRoX GetInstance(ObvaRoXUsbDevice device) => new ObvaRoX(device);

        public bool IsConnected() => device.IsConnected();

        public void Connect() => device.Connect();

        public void Disconnect() => device.Disconnect();
    }
}

namespace ObvaRo.ObvaRo4.StreamIO.USB
{
    using ObvaRo.ObvaRo4.StreamIO.X;

    public class ObvaRoXUsbLocationInfo : LocationInfo
    {
        public ObvaRoXUsbLocationInfo(string name) : base(RRType.ObvaRoX, name)
        {
        }

        protected internal override ObvaRoDevice CreateDevice() => new ObvaRoXUsbDevice();
    }
}

namespace ObvaRo.Util
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using ObvaRo.ObvaRo4.StreamIO.USB;

    public static class RRUtil
    {
        private static readonly Dictionary<string, ObvaRoDevice> devices = new Dictionary<string, ObvaRoDevice>();
        private static LocationInfo[] found = new LocationInfo[0];

        /// <summary>
        /// Takes a moment, as a real search does.
        /// </summary>
        public static LocationInfo[] FindRedRats()
        {
            Thread.Sleep(500);
            var entries = (Environment.GetEnvironmentVariable("OBVARO_DEVICES") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return found = entries.Select(ParseLocation).ToArray();
        }

        /// <summary>
        /// Disconnects and forgets every device.
        /// </summary>
        public static void DisposeOfAllRedRats()
        {
            lock (devices)
            {
                foreach (var device in devices.Values)
                {
                    device.Disconnect();
                }
                devices.Clear();
            }
        }

        internal static LocationInfo FindFound(string uniqueKey) => found.FirstOrDefault(l => l.GetUniqueKey() == uniqueKey);

        internal static ObvaRoDevice GetDevice(LocationInfo location)
        {
            var key = location.GetUniqueKey();
            lock (devices)
            {
                if (!devices.TryGetValue(key, out var device))
                {
                    devices[key] = device = location.CreateDevice();
                }
                return device;
            }
        }

        private static LocationInfo ParseLocation(string entry)
        {
            var parts = entry.Split(new[] { ':' }, 2);
            var name = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].Trim().ToUpperInvariant())
            {
                case "X":
                    return new ObvaRoXUsbLocationInfo(name);
                case "4":
                    return new LocationInfo(RRType.ObvaRo4, name);
                default:
                    throw new FormatException("OBVARO_DEVICES entry '" + entry + "' is not KIND:NAME with the kind X or 4.");
            }
        }
    }
}
