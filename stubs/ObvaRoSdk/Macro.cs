// Stand-in for the ObvaRo SDK's macros: a macro runs its actions in order, and a signal action
// outputs on its device. Macros are saved by the XmlSerializer inside the schedule file; a signal
// action's device is saved as its unique key and found again among the searched devices.
namespace ObvaRo.Macro
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using ObvaRo.Util;

    public class Macro
    {
        public string Name { get; set; }

        public List<MacroAction> MacroActions { get; set; } = new List<MacroAction>();

        public void Execute()
        {
            foreach (var action in MacroActions)
            {
                action.Execute();
            }
        }
    }

    [XmlInclude(typeof(SignalAction))]
    public abstract class MacroAction
    {
        public abstract void Execute();
    }

    public class SignalAction : MacroAction
    {
        private LocationInfo location;

        /// <summary>
        /// While set, every signal action outputs on DefaultObvaRo.
        /// </summary>
        public static bool UseDefaultObvaRo { get; set; }

        public static LocationInfo DefaultObvaRo { get; set; }

        [XmlIgnore]
        public LocationInfo IROutputLocation
        {
            get { return location ?? (location = RRUtil.FindFound(IROutputKey)); }
            set
            {
                location = value;
                IROutputKey = value?.GetUniqueKey();
            }
        }

        public string IROutputKey { get; set; }

        public override void Execute()
        {
            var target = UseDefaultObvaRo ? DefaultObvaRo : IROutputLocation;
            if (target == null)
            {
                throw new InvalidOperationException("No ObvaRo device to output the signal on.");
            }
            target.GetObvaRo().Output(this);
        }
    }
}
