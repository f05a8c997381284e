using System.Windows.Controls;

namespace ObvaRo.Scheduler
{
    /// <summary>
    /// MenuItem subclass that shows the text of its location info as the header.
    /// </summary>
    public class ObvaRoWpfMenuItem : MenuItem
    {
        protected LocationInfo locInfo;

        public ObvaRoWpfMenuItem(LocationInfo initLocInfo)
        {
            this.locInfo = initLocInfo;
            // A null location info throws here, so one must always be supplied.
            Header = locInfo.ToString();
        }

        public LocationInfo LocationInfo
        {
            get => locInfo;
            // Setting the location also refreshes the shown header.
            set
            {
                locInfo = value;
                Header = locInfo.ToString();
            }
        }
    }
}
