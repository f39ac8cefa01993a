/*
 * Holds the UI's schedule hours value as a plain string property.
 */
using LogForwarder.Utilities;
using LogForwarder.Config;

namespace LogForwarder
{
    public class UIConfigInfo
    {
        private string schedule_Hours;
        public string Schedule_Hours
        {
            get { return schedule_Hours; }
            set { schedule_Hours = value; }
        }
    }
}
