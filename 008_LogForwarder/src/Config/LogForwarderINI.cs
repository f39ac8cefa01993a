/*
 * Binds an IniWrapper to LogForwarder.ini in the working directory.
 */
namespace LogForwarder.Config
{
    class LogForwarderINI : IniWrapper
    {
        public LogForwarderINI() : base("LogForwarder.ini") {
        }

        ~LogForwarderINI() { 
        }
    }
}
