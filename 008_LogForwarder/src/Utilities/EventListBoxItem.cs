/*
 * Entry for an event list box. ToString returns Text, which a WinForms ListBox displays, while the
 * section name, event ID and enabled flag travel with the entry.
 */
namespace LogForwarder.Utilities
{
    class EventListBoxItem
    {
        private string _sectionName;
        public string SectionName
        {
            get { return _sectionName; }
            set { _sectionName = value; }
        }

        private string _text;
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        private string _eventId;
        public string EventId
        {
            get { return _eventId; }
            set { _eventId = value; }
        }
        private bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public override string ToString()
        {
            return Text;
        }

        public EventListBoxItem(string text, string section, string id, bool enabled)
        {
            _text = text;
            _sectionName = section;
            _eventId = id;
            _enabled = enabled;
        }
        ~EventListBoxItem() { }
    }
}
