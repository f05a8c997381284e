/*
 * Holds the scheduler's state as a list of scheduled actions and a list of macros, exposed as
 * arrays that XmlSerializer can write and read back. Actions refer to macros by name, compared
 * ignoring case. Because of that link, adding, removing and renaming macros check names against
 * both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ObvaRo.Macro;

namespace ObvaRo.Scheduler {
    
    public class SchedulerState {

        /// <summary>
        /// Excluded from XML, so deserialization never restores it.
        /// </summary>
        [XmlIgnore]
        public Rr4ConnectionManager Rr4ConnectionManager { get; set; }
      
        /// <summary>
        /// The getter returns a new array, so edits to that array leave the list unchanged; the
        /// setter replaces the whole contents.
        /// </summary>
        public ScheduledAction[] Actions {
            get { return actionList.ToArray(); }
            set
            {
                actionList.Clear();
                foreach(ScheduledAction m in value) {
                    actionList.Add(m);
                }
            }
        }

        public void AddScheduledAction(ScheduledAction newAction) {
            actionList.Add(newAction);
        }

        public void RemoveScheduledAction(ScheduledAction oldAction) {
            // Uses the action's equality, and removes only the first match.
            actionList.Remove(oldAction);
        }
        
        public Macro.Macro[] Macros {
            get { return macroList.ToArray(); }
            set
            {
                macroList.Clear();
                foreach(Macro.Macro m in value) {
                    macroList.Add(m);
                }
            }
        }
        
        public void AddMacro(Macro.Macro newMacro) {
            // Names match ignoring case, so adding "Daily" when "daily" exists throws.
            if(macroList.Any(m => m.Name.Equals(newMacro.Name, StringComparison.InvariantCultureIgnoreCase))) {
                throw new Exception("A macro with the name " + newMacro.Name + " already exists.");                
            }
            macroList.Add(newMacro);
        }

        public void RemoveMacro(Macro.Macro macro) {
            // Refuses removal while any action's MacroName matches this macro ignoring case, so no
            // action is left naming a missing macro.
            if(actionList.Any(a => macro.Name.Equals(a.MacroName, StringComparison.InvariantCultureIgnoreCase))) {
                throw new Exception("Macro is being used by a timed event.");
            }
            macroList.Remove(macro);
        }

        /// <summary>
        /// Rewrites only the actions' MacroName; the macro object's own Name is not changed here.
        /// </summary>
        public void UpdateMacroNameRef(string oldName, string newName) {
            // The check runs before any action changes, so a failed rename leaves every action
            // untouched.
            if(macroList.Any(m => m.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase))) {
                throw new Exception("Cannot rename to " + newName + " as it already exists.");                
            }
            foreach(ScheduledAction thisAction in actionList.Where(thisAction => oldName.Equals(thisAction.MacroName, StringComparison.InvariantCultureIgnoreCase))) {
                thisAction.MacroName = newName;
            }
        }

        /// <summary>
        /// Backing lists that the array properties copy out of and refill.
        /// </summary>
        protected IList<ScheduledAction> actionList = new List<ScheduledAction>();
        protected IList<Macro.Macro> macroList = new List<Macro.Macro>();
    }
}
