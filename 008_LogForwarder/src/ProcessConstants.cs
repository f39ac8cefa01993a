/*
 * Supplies the default text values that describe this program as a process entry. ProcessInfo
 * copies each ProcessConstants value into a field of its own, and ProcessAttributes holds the
 * attribute names those values are stored under.
 */
namespace LogForwarder
{
    public class ProcessInfo
    {
        public string ParentNode = ProcessConstants.ParentNode;
        public string SelfNode = ProcessConstants.SelfNode;
        /// <summary>
        /// Order is the only field with no constant behind it; it starts at 0, and every other
        /// value, WaitingTime included, is kept as text.
        /// </summary>
        public int Order = 0;
        public string ID = ProcessConstants.ID_LogForwarder;
        public string Filename = ProcessConstants.Filename;
        public string WaitingTime = ProcessConstants.WaitingTime;
        public string Priority = ProcessConstants.Priority;
    }

    public struct ProcessAttributes
    {
        public static string Order = "Order";
        public static string ID = "ID";
        public static string Filename = "Filename";
        public static string WaitingTime = "WaitingTime";
        public static string Priority = "Priority";
    }

    public struct ProcessConstants
    {
        public static string ID_LogForwarder = "ID_LOG_FORWARDER";
        public static string ParentNode = "ProcessManager";
        public static string SelfNode = "Process";
        public static string Filename = "LogForwarder.exe";
        public static string WaitingTime = "0";
        public static string Priority = "NORMAL_PRIORITY_CLASS";
    }
}
