namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Messages the process manager sends to the processes it starts (first Int16 of the body),
    /// and their replies.
    /// </summary>
    public enum SystemInternalMessage : short
    {
        CMD_SHUTDOWN = 1,
        RESPONSE_SHUTDOWN = 2,
        CMD_PID = 3,
        RESPONSE_PID = 4
    }

    /// <summary>
    /// Stop and status messages to a server process (first Int16 of the body), and their replies.
    /// </summary>
    public enum IPCSvrInfoMessage : short
    {
        SVR_STOP_NOTIFY = 101,
        SVR_STOP_COMPLETE = 102,
        SVR_GET_REQUEST = 103,
        SVR_GET_RESPONSE = 104
    }
}
