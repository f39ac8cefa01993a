/*
 * Defines the tool's start/stop states and a data source's online, offline or unknown state.
 */
namespace LogForwarder
{
    #region Status
    public enum ToolStatusEnum { Start, Stop };
    public enum Data_Source_Status { Unknown, Online, Offline };//0: unknown; 1: online; 2: offline
    #endregion
}
