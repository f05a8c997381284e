/*
 * Keeps connections to ObvaRo4 and X devices open between macro runs while holding is enabled.
 * Before a macro executes, CheckConnection connects each distinct output location used by its
 * signal actions and remembers the connections it opened. When the options turn holding off, those
 * remembered connections are disconnected and forgotten. Both paths take the same lock, so a
 * settings change cannot interleave with a connection check.
 */
namespace ObvaRo.Scheduler
{
    using System.Collections.Generic;
    using System.Linq;
    using ObvaRo.Macro;
    using ObvaRo.ObvaRo4;
    using ObvaRo.ObvaRo4.StreamIO.X;

    public class Rr4ConnectionManager
    {
        private readonly object connManagerLock = new object();
        /// <summary>
        /// Holds only connections this manager opened itself; devices that were already connected
        /// when checked are not added.
        /// </summary>
        private readonly IList<IObvaRo4> rr4List = new List<IObvaRo4>();
        private bool holdConnsOpen;

        public Rr4ConnectionManager(bool holdConnsOpen)
        {
            this.holdConnsOpen = holdConnsOpen;
        }

        public void CheckConnection(Macro macro)
        {
            lock (this.connManagerLock)
            {
                var signalActions = macro.MacroActions.Where(m => m is SignalAction).Cast<SignalAction>();
                // Distinct collapses several actions sent to the same location into one connection
                // attempt, as judged by LocationInfo equality.
                var locInfos = signalActions.Select(m => m.IROutputLocation).Distinct();
                foreach (var irNbOp in locInfos)
                {
                    if (this.holdConnsOpen)
                    {
                        OpenConnection(irNbOp);
                    }
                }
            }
        }

        protected void OpenConnection(LocationInfo irNbOp)
        {
            if (irNbOp == null)
            {
                return;
            }
            // Null locations and locations of other device types are ignored.
            if (!LocationInfo.IsObvaRo4(irNbOp.RRType) && !LocationInfo.IsObvaRoX(irNbOp.RRType))
            {
                return;
            }
            // X devices do not expose IObvaRo4 directly, so they are wrapped through
            // ObvaRoX.GetInstance.
            var rr4 = irNbOp.GetObvaRo() as IObvaRo4;
            if (rr4 == null)
            {
                var rrxDevice = irNbOp.GetObvaRo() as ObvaRoXUsbDevice;
                if (rrxDevice != null)
                {
                    rr4 = ObvaRoX.GetInstance(rrxDevice);
                }
            }
            if (rr4.IsConnected())
            {
                return;
            }
            rr4.Connect();
            this.rr4List.Add(rr4);
        }

        public void OptionsIrNetBoxConnSettingChanged(object sender, System.EventArgs e)
        {
            lock (this.connManagerLock)
            {
                var options = sender as Options.AppOptions;
                if (options == null)
                {
                    return;
                }
                this.holdConnsOpen = options.HoldConnectionsOpen;
                if (this.holdConnsOpen)
                {
                    return;
                }
                // Only devices that are still connected are disconnected, and then the list is
                // emptied so that a later enable starts fresh.
                foreach (var obvaRo4 in this.rr4List.Where(obvaRo4 => obvaRo4.IsConnected()))
                {
                    obvaRo4.Disconnect();
                }
                this.rr4List.Clear();
            }
        }
    }
}
