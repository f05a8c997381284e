// Stand-in for the ObvaRo SDK's Windows Forms dialogs: plain forms that do what the Scheduler asks
// of them. There is no update server here, and the output groups live in the SDK itself.
namespace ObvaRo.ObvaRoGUI
{
    using System;
    using System.Reflection;
    using System.Windows.Forms;

    public class ExceptionMessageBox : Form
    {
        public ExceptionMessageBox(string message, Exception exception)
        {
            Width = 560;
            Height = 320;
            Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = message + Environment.NewLine + Environment.NewLine + exception });
            Dialogs.AddButton(this, "OK", DialogResult.OK);
        }
    }

    public class AboutBox : Form
    {
        public AboutBox(Assembly assembly)
        {
            var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly.GetName().Name;
            Text = "About " + title;
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = title + Environment.NewLine + "Version " + assembly.GetName().Version + Environment.NewLine + assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright });
            Dialogs.AddButton(this, "OK", DialogResult.OK);
        }
    }

    internal static class Dialogs
    {
        /// <summary>
        /// Adds a button at the bottom that closes the form with the given result.
        /// </summary>
        internal static Button AddButton(Form form, string text, DialogResult result)
        {
            var button = new Button { Text = text, Dock = DockStyle.Bottom, DialogResult = result };
            button.Click += (s, e) => form.Close();
            form.Controls.Add(button);
            return button;
        }

        internal static void AddButton(Control parent, string text, EventHandler click)
        {
            var button = new Button { Text = text };
            button.Click += click;
            parent.Controls.Add(button);
        }
    }
}

namespace ObvaRo.ObvaRoGUI.MacroEditor
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using ObvaRo.Macro;

    public class MacroEditorEventArgs : EventArgs
    {
        public MacroEditorEventArgs(Macro macro)
        {
            Macro = macro;
        }

        public Macro Macro { get; }
    }

    public class MacroEditorNameChangeEventArgs : MacroEditorEventArgs
    {
        public MacroEditorNameChangeEventArgs(Macro macro, string oldName, string newName) : base(macro)
        {
            OldName = oldName;
            NewName = newName;
        }

        public string OldName { get; }

        public string NewName { get; }
    }

    /// <summary>
    /// Lists the macros; a new macro holds one signal action on DefaultIROutput.
    /// </summary>
    public class MacroEditorDialog : Form
    {
        private readonly ListBox macroList = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };
        private readonly TextBox nameTextBox = new TextBox { Dock = DockStyle.Top };

        public MacroEditorDialog()
        {
            Text = "Macro Editor";
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            Dialogs.AddButton(buttons, "Add", AddClick);
            Dialogs.AddButton(buttons, "Remove", RemoveClick);
            Dialogs.AddButton(buttons, "Rename", RenameClick);
            Controls.Add(macroList);
            Controls.Add(nameTextBox);
            Controls.Add(buttons);
        }

        public event EventHandler<MacroEditorEventArgs> MacroAdded;

        public event EventHandler<MacroEditorEventArgs> MacroRemoved;

        public event EventHandler<MacroEditorEventArgs> DataChanged;

        public LocationInfo DefaultIROutput { get; set; }

        public void AddMacros(IEnumerable<Macro> macros)
        {
            foreach (var macro in macros)
            {
                macroList.Items.Add(macro);
            }
        }

        private void AddClick(object sender, EventArgs e)
        {
            var name = nameTextBox.Text.Trim();
            if (name.Length == 0)
            {
                return;
            }
            var macro = new Macro { Name = name };
            macro.MacroActions.Add(new SignalAction { IROutputLocation = DefaultIROutput });
            MacroAdded?.Invoke(this, new MacroEditorEventArgs(macro));
            macroList.Items.Add(macro);
        }

        private void RemoveClick(object sender, EventArgs e)
        {
            if (macroList.SelectedItem is Macro macro)
            {
                MacroRemoved?.Invoke(this, new MacroEditorEventArgs(macro));
                macroList.Items.Remove(macro);
            }
        }

        /// <summary>
        /// DataChanged is raised before the macro takes its new name, so that a refusal keeps the
        /// old one, and again after it.
        /// </summary>
        private void RenameClick(object sender, EventArgs e)
        {
            var name = nameTextBox.Text.Trim();
            if (!(macroList.SelectedItem is Macro macro) || name.Length == 0)
            {
                return;
            }
            try
            {
                DataChanged?.Invoke(this, new MacroEditorNameChangeEventArgs(macro, macro.Name, name));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
                return;
            }
            macro.Name = name;
            macroList.Items[macroList.SelectedIndex] = macro;
            DataChanged?.Invoke(this, new MacroEditorEventArgs(macro));
        }
    }
}

namespace ObvaRo.ObvaRoGUI.IROutput
{
    using System.Windows.Forms;

    public class IROutputGroupEditor : Form
    {
        public IROutputGroupEditor(string deviceName)
        {
            Text = "Output Groups";
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = deviceName == null ? "No ObvaRo is selected." : "Output groups of " + deviceName });
        }
    }
}

namespace ObvaRo.ObvaRoGUI.ObvaRoList
{
    using System.Windows.Forms;

    public class ObvaRoSearchDialog : Form
    {
        public ObvaRoSearchDialog()
        {
            Text = "ObvaRo Search";
            Height = 120;
            ControlBox = false;
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Searching for ObvaRo devices..." });
        }
    }

    /// <summary>
    /// SelectedLocInfo is the device picked with OK, and null after Cancel.
    /// </summary>
    public class ObvaRoListDialog : Form
    {
        private readonly ListBox deviceList = new ListBox { Dock = DockStyle.Fill };

        public ObvaRoListDialog()
        {
            Text = "ObvaRo Devices";
            Controls.Add(deviceList);
            Dialogs.AddButton(this, "Cancel", DialogResult.Cancel);
            Dialogs.AddButton(this, "OK", DialogResult.OK).Click += (s, e) => SelectedLocInfo = deviceList.SelectedItem as LocationInfo;
        }

        public LocationInfo SelectedLocInfo { get; private set; }

        public void AddObvaRo(LocationInfo location)
        {
            deviceList.Items.Add(location);
        }
    }
}

namespace ObvaRo.ObvaRoGUI.SoftwareUpdate
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// There is no update server here: the automatic check says nothing, and a check that the
    /// user asked for says so.
    /// </summary>
    public class UpdateSearch
    {
        private readonly IWin32Window host;
        private readonly string appName;
        private readonly bool autoCheck;

        public UpdateSearch(IWin32Window host, string appName, string registryKey, bool autoCheck, Icon icon)
        {
            this.host = host;
            this.appName = appName;
            this.autoCheck = autoCheck;
        }

        public void DoSearch()
        {
            if (!autoCheck)
            {
                MessageBox.Show(host, "No update server is configured.", appName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
