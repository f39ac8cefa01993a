/*
 * Settings for one section of a data-source profile; Enabled requires "enable" to parse as exactly
 * 1.
 */
namespace LogForwarder.Config
{
    class EventSettingItem : EventBase
    {
        public bool Enabled { get { return 1 == GetIntCFG("enable"); } }
            
        public EventSettingItem(string sectionName) : base (sectionName) { 
        
        }

        ~EventSettingItem() { 
        }
    }
}
