/*
 * Loads, edits and saves a list of scheduled actions held in the static appState, and shows them
 * through listViewItems, which is bound to the schedule list view. The constructor builds the tray
 * icon, reads options, picks a default device and then loads the state file named on the command
 * line or in the options. Its finally block creates a fresh state if none was loaded. Each list
 * row hooks its worker's ActionDone to both the row and WorkerOnActionDone, so every completed
 * action writes the whole state back to XML through SaveState. Menu handlers wrap each operation
 * in try/catch and route failures to ShowExceptionBox, and shutdown goes through CloseApplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Security.Permissions;
using MenuItem = System.Windows.Controls.MenuItem;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using NotifyIcon = ObvaRo.ObvaRoWpfGui.NotifyIcon;
using Clipboard = System.Windows.Clipboard; 
using DataObject = System.Windows.DataObject;
using IDataObject = System.Windows.IDataObject;
using TextBox = System.Windows.Controls.TextBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

using Microsoft.Win32;
using NLog;
using ObvaRo.Config;
using ObvaRo.Macro;
using ObvaRo.Scheduler.Logging;
using ObvaRo.Scheduler.Options;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO.X;
using ObvaRo.ObvaRo4.StreamIO.USB;
using ObvaRo.ObvaRoGUI;
using ObvaRo.ObvaRoGUI.IROutput;
using ObvaRo.ObvaRoGUI.MacroEditor;
using ObvaRo.ObvaRoGUI.SoftwareUpdate;
using ObvaRo.ObvaRoGUI.ObvaRoList;
using ObvaRo.ObvaRoWpfGui;
using ObvaRo.Util;
using Cursors = System.Windows.Input.Cursors;
using Keys = System.Windows.Forms.Keys;
using Point = System.Drawing.Point;
using Task = System.Threading.Tasks.Task;

namespace ObvaRo.Scheduler
{
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
    public partial class Scheduler
    {        
        #region Constants
        /// <summary>
        /// Prefix for the boxes shown by both global exception handlers, which append ": " and pass
        /// the exception itself.
        /// </summary>
        protected const string UHANDLED_ERR_MSG = "Unhandled error - please contact ObvaRo support - support@vendor.example";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        #endregion
        
        #region Attributes and properties  
        protected readonly AppOptions options;
        /// <summary>
        /// Static and shared by every instance. CreateWorkerInstance reads it without an instance.
        /// LoadState and NewState replace it as a whole, after ClearupAllActions has removed and
        /// disposed the old actions.
        /// </summary>
        protected static SchedulerState appState;
        protected MacroEditorDialog macroEditor;
        protected LocationInfo defaultLocInfo;
        public LocationInfo DefaultLocInfo
        {
            get { return defaultLocInfo; }
            // Besides storing the location, the setter writes its unique key to the persistent
            // setting and mirrors it into defaultRr, so the next menu rebuild can select it again.
            // The null guard skips persistence while defaultRrRk has not yet been assigned.
            set
            {
                defaultLocInfo = value;
                if (defaultRrRk == null) return;
                defaultRrRk.Value = defaultLocInfo.GetUniqueKey();
                defaultRr = (string)defaultRrRk.Value;
            }
        }

        /// <summary>
        /// Unique key of the last chosen device. The literal string "null", which is the setting's
        /// default, means no device has been chosen yet.
        /// </summary>
        protected string defaultRr;
        protected readonly ConfigValue defaultRrRk;

        /// <summary>
        /// One menu item per device from the latest search. SelectDefaultObvaRo walks this array to
        /// set check marks, so it must be built before any selection is made.
        /// </summary>
        protected ObvaRoWPFMenuItem[] rrMIs;

        protected TextWriter logWriter;
        protected bool startMinimized;
        protected IROutputGroupEditor outputGroupDlg;
        protected ObvaRoSearchDialog searchDlg;

        private readonly IContainer components;
        private readonly NotifyIcon notifyIcon;
        private readonly System.Windows.Forms.ContextMenu notifyIconContextMenu;
        private readonly System.Windows.Forms.MenuItem showSchedulerCMenuItem;
        private readonly System.Windows.Forms.MenuItem exitSchedulerCMenuItem;
        private readonly Icon winformsIcon;
        private readonly Rr4ConnectionManager rr4ConnectionManager;
        private readonly SchedulerLogManager schedulerLogManager;
        private LogWindow logWindow;
        /// <summary>
        /// UI-side mirror of appState.Actions. Every add or remove here is paired with the same
        /// change in appState.
        /// </summary>
        private readonly ObservableCollection<ScheduledActionListViewData> listViewItems = new ObservableCollection<ScheduledActionListViewData>();
        #endregion

        #region Constructor and destructor
        public Scheduler()
        {            
            try
            {
                System.Windows.Forms.Application.EnableVisualStyles();

                // The dispatcher handler covers exceptions on the UI thread and the domain handler
                // covers those raised on other threads. Both show a modal box and then close the
                // application.
                Application.Current.DispatcherUnhandledException += ApplicationThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

                InitializeComponent();
                CheckRegKey.DoCheck();

                // Bound once. Later loads clear and refill this same collection instead of
                // replacing it, so the binding keeps working.
                scheduleListView.ItemsSource = listViewItems;

                //Setup icons
                var resourceStream = Application.GetResourceStream(new Uri("pack://application:,,,/SchedulerWPF;component/App.ico", UriKind.RelativeOrAbsolute));
                // This one icon is reused for the tray, the update search, the device list, the
                // output group editor and every exception box.
                winformsIcon = new Icon(resourceStream.Stream);
                ComponentResourceManager resources = new ComponentResourceManager(typeof(Scheduler));
                this.components = new Container();
                this.notifyIcon = new NotifyIcon(this.components);
                this.notifyIconContextMenu = new System.Windows.Forms.ContextMenu();
                this.showSchedulerCMenuItem = new System.Windows.Forms.MenuItem();
                this.exitSchedulerCMenuItem = new System.Windows.Forms.MenuItem();

                //Notify icon setup
                notifyIcon.ContextMenu = notifyIconContextMenu;
                notifyIcon.Icon = winformsIcon;
                notifyIcon.Text = "ObvaRo Scheduler";
                notifyIcon.Visible = true;
                // Double-clicking the tray icon and the "Show Scheduler" item both call
                // ShowForm(this), which restores a window that WindowStateChanged removed from the
                // taskbar.
                notifyIcon.DoubleClick += new EventHandler(NotifyIconDoubleClick);

                // notifyIconContextMenu
                this.notifyIconContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                    this.showSchedulerCMenuItem,
                    this.exitSchedulerCMenuItem});
                //showSchedulerCMenuItem
                this.showSchedulerCMenuItem.Index = 0;
                this.showSchedulerCMenuItem.Text = "Show Scheduler";
                this.showSchedulerCMenuItem.Click += new EventHandler(ShowSchedulerCMenuItemClick);
                //exitSchedulerCMenuItem
                this.exitSchedulerCMenuItem.Index = 1;
                this.exitSchedulerCMenuItem.Text = "Exit Scheduler";
                // The tray's Exit calls Close on the window, while the main menu's Exit calls
                // CloseApplication directly.
                this.exitSchedulerCMenuItem.Click += new EventHandler(ExitSchedulerCMenuItemClick);

                options = new AppOptions();
                schedulerLogManager = new SchedulerLogManager(options);
                // File logging follows the options at startup. OptionsMenuItemClick reapplies
                // these two settings after each options edit.
                if (options.LogToFile) schedulerLogManager.StartFileLogging();
                schedulerLogManager.ShowDebugLogOutput = options.ShowDebugLogOutput;
                // Persistent setting stored under the class name. Its default is the string
                // "null", not a null reference, and CreateRRMenuItems tests for that literal.
                defaultRrRk = Configuration.Provider.GetOrCreateValue(typeof(Scheduler).Name, "DefaultObvaRo", "null", false);
                defaultRr = (string)defaultRrRk.Value;
                // The device search runs synchronously here, before any state is loaded. The menu
                // built from its result may also select the default device.
                var rrs = RRUtil.FindRedRats();

                CreateRRMenuItems(rrs);

                // One connection manager is shared with every loaded SchedulerState through its
                // Rr4ConnectionManager property. Later changes to the connection options are
                // forwarded to it through the ConnSettingChanged event.
                rr4ConnectionManager = new Rr4ConnectionManager(options.HoldConnectionsOpen);
                options.ConnSettingChanged += rr4ConnectionManager.OptionsIrNetBoxConnSettingChanged;

                // Index 0 of the arguments is the program itself, so Length > 1 means a file was
                // passed. For example, "Scheduler.exe a.xml b.xml" gives Length 3: the warning is
                // shown and only a.xml is loaded.
                string[] args = Environment.GetCommandLineArgs();
                if (args.Length > 1)
                {                    
                    if (args.Length > 2) MessageBox.Show("Opening multiple files from the command line is not supported");
                    // This also stores the path in the options, so all later saves go to the file
                    // that was opened.
                    LoadStateFromCommandLine(args[1]);
                }
                else
                    LoadStateFromRegistry();
                SetTitle();

                // true marks this as the automatic startup check. The Help menu passes false for a
                // check the user asks for.
                DoUpdateSearch(true);
            }
            catch (Exception ex)
            {
                // Any failure above skips the remaining steps, for example loading the state, and
                // only reports the error.
                ShowExceptionBox("Error starting Scheduler", ex);
            }
            finally
            {
                try
                {
                    // This runs even after a failure, so later handlers and CreateWorkerInstance
                    // find a state. The nested try keeps a second failure from escaping the
                    // constructor.
                    if (appState == null) NewState();
                }
                catch (Exception ex)
                {
                    ShowExceptionBox("Error on startup", ex);
                }
            }
        }

        /// <summary>
        /// Raised for exceptions on non-UI threads. The box is shown modal on the UI thread, which
        /// the raising thread waits for, and the application then shuts down there.
        /// </summary>
        protected void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                ShowDialogExceptionBox(UHANDLED_ERR_MSG + ": ", (Exception)e.ExceptionObject);
                CloseApplication();
            }));
        }

        /// <summary>
        /// Runs on the UI thread already, so the modal box is shown directly before the application
        /// shuts down.
        /// </summary>
        protected void ApplicationThreadException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ShowDialogExceptionBox(UHANDLED_ERR_MSG + ": ", e.Exception);
            CloseApplication();
        }

        /// <summary>
        /// Builds an UpdateSearch bound to this window and its icon and starts its DoSearch without
        /// waiting for it.
        /// </summary>
        protected void DoUpdateSearch(bool autoCheck)
        {
            UpdateSearch updS = new UpdateSearch(new HostAppWrapper(this), this.GetType().Name, this.GetType().Name, autoCheck, winformsIcon);
            // The task is queued on a StaTaskScheduler instead of the default pool, and it has no
            // cancellation token.
            Task.Factory.StartNew(updS.DoSearch, System.Threading.CancellationToken.None,  System.Threading.Tasks.TaskCreationOptions.None, new StaTaskScheduler());
        } 
        #endregion

        #region Methods
        /// <summary>
        /// Flushes the log writer and releases all ObvaRo devices before shutdown. The tray icon
        /// is hidden first so no stale icon stays in the notification area.
        /// </summary>
        protected void CloseApplication()
        {
            // logWriter is only flushed and closed if it was ever assigned.
            if (logWriter != null)
            {
                logWriter.Flush();
                logWriter.Close();
            }
            // Device handles are released before Shutdown, while the application is still running.
            RRUtil.DisposeOfAllRedRats();
            if (notifyIcon != null) notifyIcon.Visible = false;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The path comes from the options, which keep the last used state file.
        /// </summary>
        protected void LoadStateFromRegistry()
        {
            string fName = options.StateFileName;
            LoadState(fName);
        }

        protected void LoadStateFromCommandLine(string fName)
        {
            // The path is stored before loading, so a save triggered inside LoadState, and every
            // later save, writes to this file.
            options.StateFileName = fName;
            LoadState(fName);
        }

        /// <summary>
        /// If the file does not exist, this returns at once and leaves the current state and rows
        /// untouched. Otherwise it clears the current actions and deserializes the file. XML that
        /// is not recognized triggers a warning and NewState. The loaded actions then get list
        /// rows, worker hooks and a commit, sorted by name.
        /// </summary>
        protected void LoadState(string fName)
        {
            var fi = new FileInfo(fName);
            if (!fi.Exists)
            {
                return;
            }

            var ser = new XmlSerializer(typeof(SchedulerState));
            // The stream is opened before the try and closed in the finally block. Any save
            // happens only after that close.
            var fs = new FileStream(fi.FullName, FileMode.Open);
            // namesChanged is set when duplicate names were renamed. enabledChanged is set when
            // committing an action changed its Enabled flag. Either one means the file on disk no
            // longer matches memory, so it is saved again.
            bool namesChanged = false;
            bool enabledChanged = false;
            try
            {
                // Old actions are disposed before deserializing, so their workers stop even if the
                // new file then fails to load.
                ClearupAllActions();
                try
                {
                    appState = (SchedulerState)ser.Deserialize(fs);
                    // The deserialized state has no connection manager of its own, so the shared
                    // one is attached straight away.
                    appState.Rr4ConnectionManager = rr4ConnectionManager;
                }
                catch (InvalidOperationException ex)
                {
                    MessageBox.Show("The XML file has not been recognized - please make sure it contains Scheduler settings information [" + ex.Message + "]", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // NewState points StateFileName at a fresh numbered file, so later saves do
                    // not overwrite the file that failed to load.
                    NewState();
                }


                if (appState != null)
                {
                    namesChanged = CheckActionNamesUnique(appState);
                    // The sort only sets the display order of the rows. The order of
                    // appState.Actions is not changed.
                    foreach (var ssa in appState.Actions.OrderBy(sa => sa.Name))
                    {                        
                        bool enabled = ssa.Enabled;
                        var sali = new ScheduledActionListViewData(ssa, this);
                        listViewItems.Add(sali);
                        // Two subscribers: the row refreshes its display, and WorkerOnActionDone
                        // rewrites the state file after each run.
                        ssa.Worker.ActionDone += sali.ActionDone;
                        ssa.Worker.ActionDone += WorkerOnActionDone;               
                        
                        // Enabled is read before the commit because the commit can change it. Any
                        // such change marks the file for saving again.
                        ssa.CommitToWorker(false);
                        if (ssa.Enabled != enabled) enabledChanged = true;
                    }
                }
            }
            finally
            {
                logger.Info("Have opened Scheduler file {0}", fi.FullName);
                fs.Close();
                // This comes after fs.Close, because the stream still holds the file, and
                // SaveState rewrites that same file.
                if (namesChanged || enabledChanged) SaveState();
                // Guarantees a state object exists even when deserialization threw an exception
                // type that the inner catch does not handle.
                if (appState == null) NewState();
            }
        }

        /// <summary>
        /// Rows are cleared first. Each action is then removed from the state and disposed.
        /// </summary>
        private void ClearupAllActions()
        {
            listViewItems.Clear();
            // With no state yet, there are no workers to dispose.
            if (appState == null) return;
            
            foreach (var sa in appState.Actions)
            {
                appState.RemoveScheduledAction(sa);
                sa.Dispose();
            }
        }

        /// <summary>
        /// Every finished action saves the whole state. SaveState takes a lock, so these writes do
        /// not interleave with saves made from the menu handlers.
        /// </summary>
        private void WorkerOnActionDone(object sender, EventArgs eventArgs)
        {
            SaveState();
        }

        /// <summary>
        /// Disposes the current actions and closes any open macro editor. It then creates an empty
        /// state bound to the shared connection manager, picks a file name that does not yet exist
        /// and saves at once, so the file is on disk before the title shows it.
        /// </summary>
        protected void NewState()
        {
            ClearupAllActions();

            if (macroEditor != null) macroEditor.Close();
            // The greedy filename group takes everything before the last dot. For example,
            // "C:\data\Actions.xml" gives "C:\data\Actions" and ".xml".
            var reg = new Regex("^(?<filename>.*)(_[1-9]+)*\\.(?<extension>.*)");
            var match = reg.Match(AppOptions.defaultActionFile);
            string filename = match.Result("${filename}");
            string extension = match.Result(".${extension}");
            appState = new SchedulerState(){Rr4ConnectionManager = rr4ConnectionManager};
            var fi = new FileInfo(AppOptions.defaultActionFile);
            int i = 1;
            // Probes numbered names in turn. If Actions.xml exists, Actions_1.xml is tried, then
            // Actions_2.xml, until a name is free.
            while (fi.Exists)
            {
                fi = new FileInfo(filename  + "_" + i + extension);
                i++;
            }
            // The full path is stored so that SaveState and SetTitle use the new file.
            options.StateFileName = fi.FullName;
            SaveState();
            SetTitle();
            logger.Info("Have created new Scheduler file {0}", fi.FullName);
        }

        /// <summary>
        /// Creates the folder if it is missing, then overwrites the whole file with the serialized
        /// appState. StreamWriter truncates any existing content.
        /// </summary>
        internal void SaveState()
        {
            var fi = new FileInfo(options.StateFileName);
            if (!fi.Directory.Exists) fi.Directory.Create();
            var ser = new XmlSerializer(typeof(SchedulerState));
            // Serializes concurrent calls, for example from ActionDone handlers and UI handlers,
            // so one write finishes before the next begins.
            lock (this)
            {
                using (StreamWriter writer = new StreamWriter(fi.FullName))
                {
                    ser.Serialize(writer, appState);
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Compares each action with every earlier one, ignoring case, and renames the later one
        /// through FindUniqueActionName. For example, "Boot" and "boot" become "Boot" and "boot-1".
        /// Returns true if any name changed, which tells LoadState to save.
        /// </summary>
        protected bool CheckActionNamesUnique(SchedulerState state)
        {
            bool retVal = false;
            var actions = state.Actions;
            // Starts at 1 because the first action has nothing before it to clash with.
            for (int i = 1; i < actions.Count(); i++)
            {
                var ai = actions[i];
                for (int j = 0; j < i; j++)
                {
                    if (ai.Name.Equals(actions[j].Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ai.Name = FindUniqueActionName(ai.Name, state);
                        retVal = true;
                        // After one rename, the inner loop stops and the next action is checked.
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Trims the name, then appends "-1", "-2" and so on to the captured root until no action
        /// matches, ignoring case. The greedy root group takes the whole trimmed name. For example,
        /// with "New Event" taken, the result is "New Event-1". An unused name comes back unchanged
        /// apart from trimming.
        /// </summary>
        internal static string FindUniqueActionName(string currentName, SchedulerState state)
        {
            currentName = currentName.Trim();
            var reg = new Regex("(?<nameRoot>.*)([\\-0-9]*)$");
            Match match = reg.Match(currentName);
            var nameRoot = match.Groups["nameRoot"].Value;
            int i = 1;
            while (state.Actions.Any(a => a.Name.Equals(currentName, StringComparison.InvariantCultureIgnoreCase)))
            {
                currentName = string.Format("{0}-{1}", nameRoot, i++);
            }
            return currentName;
        }

        /// <summary>
        /// Static, so it works without an instance. The worker is bound to whatever appState holds
        /// at the moment of the call.
        /// </summary>
        public static ScheduledActionWorker CreateWorkerInstance(ScheduledAction action)
        {
            return new ScheduledActionWorker(action, appState);
        }

        /// <summary>
        /// Only the file name part is shown, for example "ObvaRo Scheduler - Actions_1.xml".
        /// </summary>
        protected void SetTitle()
        {
            var info = new FileInfo(options.StateFileName);
            Title = "ObvaRo Scheduler - " + info.Name;
        }

        /// <summary>
        /// Runs on the lookup thread started by FindRRsMenuItemClick while the UI thread sits in
        /// searchDlg.ShowDialog. It releases and then searches for devices, posts the menu rebuild
        /// to the UI thread and closes the search dialog, which frees the UI thread. It then shows
        /// the device list modally on this thread and applies the chosen device on the UI thread.
        /// </summary>
        protected void FindRRs()
        {
            RRUtil.DisposeOfAllRedRats();
            var rrs = RRUtil.FindRedRats();
            // BeginInvoke hands the rebuild to the UI thread, which owns the WPF menu. Wrapping
            // rrs in a new array passes it as one argument; passed bare, it would be spread into
            // one argument per location.
            Dispatcher.BeginInvoke(new CreateRRMenuItemsDelegate(CreateRRMenuItems), new[] { rrs });
            var rrlDlg = new ObvaRoListDialog {Icon = this.winformsIcon};
            foreach (var rr in rrs) rrlDlg.AddObvaRo(rr);

            // The search dialog was created on the UI thread, so it is closed through its own
            // Invoke when this runs on another thread. Closing it ends the ShowDialog call that
            // started this thread.
            if (searchDlg.InvokeRequired)
            {
                var d = new CloseDialogCallback(searchDlg.Close);
                searchDlg.Invoke(d, null);
            }
            else
                searchDlg.Close();

            // If the list dialog is closed without a selection, SelectedLocInfo stays null and the
            // current default is kept.
            rrlDlg.ShowDialog();
            if (rrlDlg.SelectedLocInfo == null) return;
            // Invoke waits until the UI thread has updated the check marks, the stored key and the
            // SignalAction default.
            Dispatcher.Invoke(new SelectDefaultObvaRoDelegate(SelectDefaultObvaRo), rrlDlg.SelectedLocInfo);
        }

        protected delegate void CloseDialogCallback();

        private delegate void CreateRRMenuItemsDelegate(LocationInfo[] rrs);

        /// <summary>
        /// Rebuilds the Select ObvaRo submenu. With a stored key, the matching device becomes the
        /// default; SingleOrDefault gives null if none matches. Without a stored key, the first USB
        /// X device is used. With no devices at all, the previous default is kept and re-selected.
        /// </summary>
        protected void CreateRRMenuItems(LocationInfo[] rrs)
        {
            // A new array replaces the old one on every rebuild and is then assigned as the
            // submenu's ItemsSource.
            rrMIs = new ObvaRoWPFMenuItem[rrs.Length];
            for (int i = 0; i < rrs.Length; i++)
            {
                rrMIs[i] = new ObvaRoWPFMenuItem(rrs[i])
                               {
                                   IsEnabled = true, Visibility = Visibility.Visible, HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center
                               };
                rrMIs[i].Click += ObvaRoMenuItemClick;
            }

            selObvaRoMenuItem.ItemsSource = rrMIs;

            if (rrs.Length > 0)
            {
                // The field is set directly here, so nothing is persisted yet. The
                // SelectDefaultObvaRo call below goes through the property, which writes the key.
                // If two devices share the stored key, SingleOrDefault throws.
                if (defaultRr != null && !defaultRr.Equals("null")) defaultLocInfo = rrs.SingleOrDefault(rr => rr.GetUniqueKey().Equals(defaultRr));
                else defaultLocInfo = rrs.FirstOrDefault(rr => rr is ObvaRoXUsbLocationInfo);
            }

            if (DefaultLocInfo != null)
                SelectDefaultObvaRo(DefaultLocInfo);
        }

        /// <summary>
        /// A null action, such as one from a dialog that gave none, is ignored. Otherwise the row
        /// and its worker hooks are set up before the action is added to the state and saved.
        /// </summary>
        protected void AddScheduledAction(ScheduledAction sa)
        {
            if (sa == null) return;
            var sali = new ScheduledActionListViewData(sa, this);
            listViewItems.Add(sali);
            sa.Worker.ActionDone += sali.ActionDone;
            sa.Worker.ActionDone += WorkerOnActionDone;
            appState.AddScheduledAction(sa);
            SaveState();
        }

        /// <summary>
        /// Only the first selected row is edited. The dialog edits that row's action in place.
        /// After OK, the row's error flag is cleared, its display is refreshed and the file is
        /// saved.
        /// </summary>
        protected void EditScheduledAction()
        {            
            var sel = scheduleListView.SelectedItems;
            if (sel.Count <= 0) return;
            var sali = sel[0] as ScheduledActionListViewData;
            if (sali == null) return;
            var esa = new EditScheduledAction(sali.ScheduledAction, false, appState);
            // ShowDialog returns a nullable bool. Only an explicit false cancels the edit; a null
            // result continues to save.
            if (esa.ShowDialog() == false) return;
            sali.InError = false;
            sali.UpdateDisplay();
            SaveState();          
        }

        /// <summary>
        /// Asks once for the whole selection, using singular or plural wording. Each removed action
        /// is unhooked from both ActionDone handlers before it is disposed, and the file is saved
        /// once at the end.
        /// </summary>
        protected void DeleteScheduledAction()
        {
            var sel = scheduleListView.SelectedItems;
            if (sel.Count <= 0) return;
            if (MessageBox.Show(sel.Count == 1 ? "Are you sure you want to delete this scheduled action?" : "Are you sure you want to delete these scheduled actions?",
                                "Delete Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A snapshot of the selection is taken because removing rows from listViewItems
            // changes SelectedItems during the loop.
            var sals = sel.Cast<ScheduledActionListViewData>().ToList();
            foreach (var sal in sals)
            {
                listViewItems.Remove(sal);                                
                var sa = sal.ScheduledAction;
                appState.RemoveScheduledAction(sa);
                // Unhooking before Dispose means the worker no longer triggers saves or refreshes
                // a row that is already gone.
                sa.Worker.ActionDone -= WorkerOnActionDone;
                sa.Worker.ActionDone -= sal.ActionDone;
                sa.Dispose();
            }
            SaveState();
        }
        /// <summary>
        /// Sets Enabled on each selected action and commits it with the same flag. It then
        /// refreshes the row and saves once after the loop.
        /// </summary>
        protected void SetActionEnabled(bool enable)
        {
            var sel = scheduleListView.SelectedItems;
            if (sel.Count <= 0) return;
            var sals = sel.Cast<ScheduledActionListViewData>().ToList();
            foreach (var sal in sals)
            {
                sal.ScheduledAction.Enabled = enable;
                sal.ScheduledAction.CommitToWorker(enable);
                sal.UpdateDisplay();
            }
            SaveState();
        }

        /// <summary>
        /// Keeps a single editor open. While it is open, the macro events keep appState and the
        /// file in sync, and SignalAction.UseDefaultObvaRo is true. MacroEditorClosed undoes both
        /// and clears the field, so the next call builds a new editor.
        /// </summary>
        public void ShowMacroEditor()
        {
            if (macroEditor == null)
            {                
                macroEditor = new MacroEditorDialog();

                // Each new editor gets its own Icon, loaded from the same embedded resource as the
                // main icon.
                var resourceStream = Application.GetResourceStream(new Uri("pack://application:,,,/SchedulerWPF;component/App.ico", UriKind.RelativeOrAbsolute));
                macroEditor.Icon = new Icon(resourceStream.Stream);                
                macroEditor.AddMacros(appState.Macros);             
                macroEditor.MacroAdded += MacroEditorMacroAdded;
                macroEditor.MacroRemoved += MacroEditorMacroRemoved;
                macroEditor.DataChanged += MacroEditorDataChanged;
                macroEditor.Closed += MacroEditorClosed;
                macroEditor.DefaultIROutput = DefaultLocInfo;
                // This flag is reset to false when the editor closes.
                SignalAction.UseDefaultObvaRo = true;
                macroEditor.Show();
            }
            else
            {
                macroEditor.BringToFront();
            }
        }

        /// <summary>
        /// Checks only the menu item whose unique key matches. It then stores the device through
        /// the property, which persists its key, and passes it to the open editor and to
        /// SignalAction's static default.
        /// </summary>
        protected void SelectDefaultObvaRo(LocationInfo rrli)
        {
            foreach (var mi in rrMIs)         
                mi.IsChecked = mi.LocationInfo.GetUniqueKey().Equals(rrli.GetUniqueKey());            
            DefaultLocInfo = rrli;
            if (macroEditor != null) macroEditor.DefaultIROutput = rrli;                 
            SignalAction.DefaultObvaRo = rrli;
        }
        
        /// <summary>
        /// Works for a window that is hidden, minimized, or open behind other windows.
        /// </summary>
        protected void ShowForm(Window form)
        {
            if (!form.IsVisible) form.Show();
            if (form.WindowState == WindowState.Minimized) form.WindowState = WindowState.Normal;
            // To bring an already visible window to the foreground        
            form.Activate();
            // Switching Topmost on and then off lifts the window above the others without leaving
            // it pinned on top.
            form.Topmost = true;
            form.Topmost = false;
            form.Focus();
        }

        /// <summary>
        /// Shows a box that does not block. When called off the UI thread, the box is queued with
        /// BeginInvoke and this returns at once.
        /// </summary>
        public void ShowExceptionBox(string msg, Exception ex)
        {
            // CheckAccess is false on any thread other than the one that owns this window's
            // dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                ExceptionMessageBoxCallback embc = DoShowExceptionBox;
                Dispatcher.BeginInvoke(embc, new object[] { msg, ex });
                return;
            }
            DoShowExceptionBox(msg, ex);
        }

        protected delegate void ExceptionMessageBoxCallback(string msg, Exception ex);

        protected void DoShowExceptionBox(string msg, Exception ex)
        {
            var emb = new ExceptionMessageBox(msg, ex)
            { Icon = winformsIcon, Text = "Scheduler Error" };
            emb.Show();
        }

        /// <summary>
        /// Uses the same thread handling as ShowExceptionBox, but the box is modal.
        /// </summary>
        public void ShowDialogExceptionBox(string msg, Exception ex)
        {
            if (!Dispatcher.CheckAccess())
            {
                ExceptionMessageBoxCallback embc = DoShowDialogExceptionBox;
                // From another thread this returns before the box is closed. The domain handler
                // avoids that by calling this inside Dispatcher.Invoke.
                Dispatcher.BeginInvoke(embc, new object[] { msg, ex });
                return;
            }
            DoShowDialogExceptionBox(msg, ex);
        }

        protected void DoShowDialogExceptionBox(string msg, Exception ex)
        {
            var emb = new ExceptionMessageBox(msg, ex)
            { Icon = winformsIcon, Text = "Scheduler Error" };
            emb.ShowDialog();
        }

        #endregion

        #region Event handlers
        /// <summary>
        /// Opens the editor on a new action that already has a free name, and adds the action only
        /// if the dialog returns true.
        /// </summary>
        private void AddEventMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                // The true argument marks the action as new. EditScheduledAction passes false for
                // existing actions.
                var esa = new EditScheduledAction(new ScheduledAction(){Name = FindUniqueActionName("New Event", appState)}, true, appState);
                if (esa.ShowDialog() == true)
                {
                    AddScheduledAction(esa.ScheduledAction);
                }
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error adding new event", ex);
            }
        }

        /// <summary>
        /// Used by FindRRs to run SelectDefaultObvaRo on the UI thread through Dispatcher.Invoke.
        /// </summary>
        private delegate void SelectDefaultObvaRoDelegate(LocationInfo rr);

        /// <summary>
        /// Activating a row and the Edit menu both lead to the same EditScheduledAction, which acts
        /// on the first selected row.
        /// </summary>
        private void ScheduleListViewItemActivate(object sender, EventArgs e)
        {
            try
            {
                EditScheduledAction();
            } catch (Exception ex)
            {
                ShowExceptionBox("Error editing event", ex);
            }
        }

        private void EditEventMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                EditScheduledAction();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error editing event", ex);
            }
        }

        /// <summary>
        /// Shuts down directly through CloseApplication, without going through the window's Close.
        /// </summary>
        private void ExitMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                CloseApplication();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error closing Scheduler", ex);
            }
        }

        private void DeleteEventMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                DeleteScheduledAction();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error deleting an event", ex);
            }
        }

        private void EnableActionMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                SetActionEnabled(true);
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error enabling action", ex);
            }
        }

        private void DisableActionMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                SetActionEnabled(false);
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error disabling action", ex);
            }
        }

        /// <summary>
        /// The box is disposed once its modal display ends.
        /// </summary>
        private void AboutMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                var ab = new AboutBox(Assembly.GetExecutingAssembly());
                ab.ShowDialog();
                ab.Dispose();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error showing 'About' box", ex);
            }
        }

        /// <summary>
        /// Starts the dialog at the current file. On OK, it switches StateFileName and writes
        /// there. On cancel, nothing is written. The title is refreshed either way.
        /// </summary>
        private void SaveAsMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                var fileLocation = options.StateFileName;
                var sd = new SaveFileDialog
                             {
                                 Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*",
                                 RestoreDirectory = true
                             };
                // An empty name would leave the dialog's file name field blank.
                if (fileLocation != null) sd.FileName = fileLocation;       
                if (sd.ShowDialog() == true)
                {
                    var fileName = sd.FileName;
                    options.StateFileName = fileName;
                    SaveState();
                }
                SetTitle();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error saving Scheduler state", ex);
            }
        }

        /// <summary>
        /// The title is refreshed after loading because an unrecognized file makes LoadState switch
        /// to a new default file.
        /// </summary>
        private void OpenMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                var od = new OpenFileDialog
                             {
                                 Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*",
                                 RestoreDirectory = true
                             };
                if (od.ShowDialog() == true)
                {
                    var fileName = od.FileName;
                    // This is set before LoadState, so a save caused by renames or changed Enabled
                    // flags goes to the opened file.
                    options.StateFileName = fileName;
                    LoadState(fileName);
                }
                SetTitle();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error opening/loading Scheduler state", ex);
            }
        }

        private void MacroEditorMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                ShowMacroEditor();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error opening macro editor", ex);
            }
        }

        /// <summary>
        /// Each macro added in the editor goes into appState and is written to the file at once.
        /// </summary>
        private void MacroEditorMacroAdded(object sender, MacroEditorEventArgs e)
        {
            try
            {
                appState.AddMacro(e.Macro);
                SaveState();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error adding a macro", ex);
            }
        }

        private void MacroEditorMacroRemoved(object sender, MacroEditorEventArgs e)
        {
            try
            {
                appState.RemoveMacro(e.Macro);               
                SaveState();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error removing a macro", ex);
            }
        }

        /// <summary>
        /// A rename also rewrites the references from the old name to the new one in the state.
        /// Every other change is only saved.
        /// </summary>
        private void MacroEditorDataChanged(object sender,MacroEditorEventArgs e)
        {
            if (e is MacroEditorNameChangeEventArgs)
            {
                var ne = (MacroEditorNameChangeEventArgs)e;
                appState.UpdateMacroNameRef(ne.OldName, ne.NewName);
            }
            SaveState();
        }

        /// <summary>
        /// Keeps one log window. LogWindowClosed clears the field, so the next click creates a new
        /// window on the same log manager.
        /// </summary>
        private void LogWindowMenuItemClick(object sender, EventArgs e)
        {            
            if (logWindow == null)
            {
                logWindow = new LogWindow(schedulerLogManager);
                logWindow.Closed += LogWindowClosed;
            }
            ShowForm(logWindow);
        }

        private void LogWindowClosed(object sender, EventArgs e)
        {
            logWindow = null;
        }

        /// <summary>
        /// The dialog is created before the thread starts because FindRRs closes it. ShowDialog
        /// then blocks the UI until that happens.
        /// </summary>
        private void FindRRsMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                // searchDlg is replaced on each search, and FindRRs uses the field to find the
                // current dialog.
                searchDlg = new ObvaRoSearchDialog();
                // As a background thread, the search does not keep the process alive after
                // shutdown.
                var thr = new Thread(FindRRs) { Name = "ObvaRo Lookup Thread", IsBackground = true };
                thr.Start();
                // Returns when FindRRs closes this dialog. The device list is shown afterwards on
                // the lookup thread.
                searchDlg.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error while looking for ObvaRo hardware", ex);
            }
        }

        /// <summary>
        /// Only clicks from device menu items are handled, and any other sender is ignored.
        /// </summary>
        private void ObvaRoMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                var rrmi = sender as ObvaRoWPFMenuItem;
                if (rrmi == null) return;
                SelectDefaultObvaRo(rrmi.LocationInfo);
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error selecting ObvaRo hardware", ex);
            }            
        }

        /// <summary>
        /// Unhooks the editor's data events, disposes it and clears the field, so ShowMacroEditor
        /// builds a fresh editor next time. It also turns off SignalAction.UseDefaultObvaRo.
        /// </summary>
        private void MacroEditorClosed(object sender, EventArgs e)
        {
            try
            {       
                macroEditor.MacroAdded -= MacroEditorMacroAdded;
                macroEditor.MacroRemoved -= MacroEditorMacroRemoved;
                macroEditor.DataChanged -= MacroEditorDataChanged;
                macroEditor.Dispose();
                macroEditor = null;
                SignalAction.UseDefaultObvaRo = false;
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error closing the macro editor", ex);
            }
        }

        /// <summary>
        /// The logging settings are reapplied after the dialog closes, whatever button was used to
        /// close it.
        /// </summary>
        private void OptionsMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                var od = new OptionsDialog(options) { Icon = Icon };
                od.ShowDialog();
                od.Close();
                // Starts or stops file logging to match the option's current value.
                if (options.LogToFile) schedulerLogManager.StartFileLogging();
                else schedulerLogManager.StopFileLogging();
                schedulerLogManager.ShowDebugLogOutput = options.ShowDebugLogOutput;
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error editing options", ex);
            }
        }

        private void NotifyIconDoubleClick(object sender, EventArgs e)
        {
            try
            {
                ShowForm(this);
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error showing form", ex);
            }
        }

        private void ShowSchedulerCMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                ShowForm(this);
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error showing form", ex);
            }
        }

        private void ExitSchedulerCMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error while exiting Scheduler", ex);
            }
        }

        private void NewMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                NewState();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error creating new state", ex);
            }
        }

        /// <summary>
        /// Keeps one output group editor. A second click brings the open one to the front instead
        /// of creating another.
        /// </summary>
        private void OpGroupMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                if (outputGroupDlg == null)
                {
                    // Passes the default device's name, or null when no default is set.
                    outputGroupDlg = new IROutputGroupEditor(DefaultLocInfo?.Name)
                    { Icon = this.winformsIcon };
                    outputGroupDlg.Closed += OutputGroupDlgClosed;
                    outputGroupDlg.Show();
                }
                else outputGroupDlg.BringToFront();
            }
            catch (Exception ex)
            {
                ShowExceptionBox("Error while editing output groups", ex);
            }
        }

        /// <summary>
        /// The dialog is disposed and the field cleared, so the next click builds a new editor.
        /// </summary>
        private void OutputGroupDlgClosed(object sender, EventArgs e)
        {
            outputGroupDlg.Dispose();
            outputGroupDlg = null;
        }

        /// <summary>
        /// Closing the window runs the full shutdown: log flush, device release and Shutdown.
        /// </summary>
        private void SchedulerFormClosing(object sender, CancelEventArgs e)
        {
            CloseApplication();
        }

        /// <summary>
        /// Applies the flag to every loaded action through its row, refreshes each row, logs one
        /// line and saves once.
        /// </summary>
        private void EnableAllActions(bool enable)
        {
            foreach (ScheduledActionListViewData sal in listViewItems)
            {
                sal.ScheduledAction.Enabled = enable;
                // These commits always pass false, whatever flag was just set.
                sal.ScheduledAction.CommitToWorker(false);
                sal.UpdateDisplay();
            }   
            logger.Info("All scheduled actions {0}.", enable ? "enabled" : "disabled");
            SaveState();
        }

        private void EnableAllActionsMenuItemClick(object sender, EventArgs e)
        {
            EnableAllActions(true);
        }

        private void DisableAllActionsMenuItemClick(object sender, EventArgs e)
        {
            EnableAllActions(false);
        }

        /// <summary>
        /// When minimized with HideWhenMin set, the window leaves the taskbar and only the tray
        /// icon remains. Going back to Normal restores it; Maximized leaves ShowInTaskbar as it is.
        /// </summary>
        private void WindowStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && options.HideWhenMin)
            {
                ShowInTaskbar = false;
            } else if (WindowState == WindowState.Normal)
            {
                ShowInTaskbar = true;
            }
        }
        #endregion

        /// <summary>
        /// Opens the online documentation page with the system's default handler for web addresses.
        /// </summary>
        private void OnlineDocMenuItemClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.vendor.example/software/scheduler");
        }

        /// <summary>
        /// Starts an update check from the menu. The false argument marks it as user-requested
        /// rather than automatic.
        /// </summary>
        private void UpdateSearchMenuItemClick(object sender, RoutedEventArgs e)
        {
            DoUpdateSearch(false);
        }
    }
}
