namespace LogForwarder
{
    /// <summary>
    /// Kinds of event in events.ini ("type" key). The numbers are the raw types TaskQueue,
    /// QueryTaskItem and DataSrcProfile use: 0 sends the script file's lines, 1 and 2 run a
    /// single-cursor query, 3 and 5 a time cursor (5 read-only), 4 an ID and time cursor.
    /// </summary>
    public enum EventInfoTypeEnum
    {
        Test = 0,
        SQL = 1,
        SQLDM = 2,
        STT = 3,
        ID = 4,
        ALERT = 5
    }
}
