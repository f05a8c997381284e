/*
 * Event arguments holding an Exception, which stays null unless set.
 */
using System;

namespace ObvaRo.Scheduler {
    public class ActionDoneEventArgs : EventArgs {

        public Exception Exception { get; set; }
    }
}
