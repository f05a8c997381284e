// Stand-in for the ObvaRo SDK's WPF helpers: a list view that reports activated items, a tray
// icon, a task scheduler for STA threads, and a WPF window as the owner of Windows Forms boxes.
namespace ObvaRo.ObvaRoWpfGui
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;

    /// <summary>
    /// Raises ItemActivate when an item is double-clicked or Enter is pressed on it.
    /// </summary>
    public class ListView : System.Windows.Controls.ListView
    {
        public event EventHandler ItemActivate;

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (ContainerFromElement(this, e.OriginalSource as DependencyObject) != null)
            {
                ItemActivate?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter && SelectedItem != null)
            {
                ItemActivate?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Windows Forms' own tray icon is sealed, so this wraps one.
    /// </summary>
    public class NotifyIcon
    {
        private readonly System.Windows.Forms.NotifyIcon icon;

        public NotifyIcon(IContainer container)
        {
            icon = new System.Windows.Forms.NotifyIcon(container);
        }

        public event EventHandler DoubleClick
        {
            add { icon.DoubleClick += value; }
            remove { icon.DoubleClick -= value; }
        }

        public System.Windows.Forms.ContextMenu ContextMenu
        {
            get { return icon.ContextMenu; }
            set { icon.ContextMenu = value; }
        }

        public Icon Icon
        {
            get { return icon.Icon; }
            set { icon.Icon = value; }
        }

        public string Text
        {
            get { return icon.Text; }
            set { icon.Text = value; }
        }

        public bool Visible
        {
            get { return icon.Visible; }
            set { icon.Visible = value; }
        }
    }

    /// <summary>
    /// Runs each task on a new STA thread.
    /// </summary>
    public class StaTaskScheduler : TaskScheduler
    {
        protected override void QueueTask(Task task)
        {
            var thread = new Thread(() => TryExecuteTask(task)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
    }

    /// <summary>
    /// The window's handle is taken when the wrapper is made, on the window's own thread.
    /// </summary>
    public class HostAppWrapper : System.Windows.Forms.IWin32Window
    {
        public HostAppWrapper(Window window)
        {
            Handle = new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; }
    }
}
