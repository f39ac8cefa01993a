/*
 * Describes one events.ini section; the enum numbers match the section's integer "type" value.
 */
namespace LogForwarder.Config
{
    public enum EventInfoDataType { 
        TYPE_UNKNOWN = 0,
        Type_NUMBER = 1,
        Type_NUMBER_NO_CHECK_ON_RESTART = 2,
        TYPE_Event_OccurrenceDateTime = 3,
        Type_HEXADECIMAL = 4,
        Type_EVENT_OCCURRENCE_DATETIME_NO_CHECK_ON_RESTART = 5
    }
        
    class EventInfoItem : EventBase
    {
        /// <summary>
        /// A missing or non-numeric type reads as 0, which is TYPE_UNKNOWN.
        /// </summary>
        public int InfoType { get { return GetIntCFG("type"); } }
        /// <summary>
        /// True only for type 5.
        /// </summary>
        public bool ReadOnly { get { return InfoType == (int)EventInfoDataType.Type_EVENT_OCCURRENCE_DATETIME_NO_CHECK_ON_RESTART; } }
        
        public EventInfoItem(string sectionName) : base (sectionName) { 
        
        }

        ~EventInfoItem() { 
        }
    }
}
