/*
 * Named string constants used across the tool: start and stop labels, "0" and "1" codes for local
 * time versus UTC, the process-manager XML file name and the Windows service name that Program
 * checks before starting.
 */
using System.Windows.Forms;
using LogForwarder.Config;
using LogForwarder.Task;
using LogForwarder.Utilities;
using LogForwarder.DataProvider;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using log4net;

namespace LogForwarder
{
    public struct ToolStatus
    {
        public static string Start = "Start";
        public static string Stop = "Stop";
    }

    public struct param_time_TypeStruct
    {
        public static string LocalTime0 = "0";
        public static string UTC1 = "1";
    }

    public struct LocalStringTable
    {
        public static string LOGFORWARDER_ProcessManagerXML = "ProcessManager.xml";
        public static string LOGFORWARDER_CMService = "CALLEDOR";
    }
}
