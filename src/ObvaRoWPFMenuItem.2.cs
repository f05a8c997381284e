/*
 * WPF menu item carrying a LocationInfo whose ToString text serves as the header; the header is
 * refreshed whenever the location is replaced, so the two stay in step.
 */
namespace ObvaRo.Scheduler
{
    using System.Windows.Controls;

    public class ObvaRoWPFMenuItem : MenuItem
    {
        protected LocationInfo locInfo;

        public ObvaRoWPFMenuItem(LocationInfo initLocInfo)
        {
            this.locInfo = initLocInfo;
            this.Header = this.locInfo.ToString();
        }

        public LocationInfo LocationInfo
        {
            get
            {
                return this.locInfo;
            }
            set
            {
                this.locInfo = value;
                this.Header = this.locInfo.ToString();
            }
        }
    }
}
