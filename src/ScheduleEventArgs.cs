/*
 * Event arguments carrying a macro name, fixed by the constructor and readable through a get-only
 * property.
 */
namespace ObvaRo.Scheduler
{
	using System;

    public class ScheduleEventArgs : EventArgs
    {
        protected string macroName;

        public ScheduleEventArgs(string initMacroName)
        {
            macroName = initMacroName;
        }

        public string MacroName
        {
            get
            {
                return macroName;
            }
        }
    }
}
