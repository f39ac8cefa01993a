namespace LogForwarder.Network
{
    #region Syslog Template

    /// <summary>
    /// Values follow the standard syslog facility codes: 0 to 9 by default numbering, then Local0 to
    /// Local7 set to 16 to 23.
    /// </summary>
    public enum Facility : int
    {
        Kernel,
        User,
        Mail,
        Daemon,
        Auth,
        Syslog,
        Lpr,
        News,
        UUCP,
        Cron,
        Local0 = 16,
        Local1,
        Local2,
        Local3,
        Local4,
        Local5,
        Local6,
        Local7
    };

    /// <summary>
    /// Values 0 to 7 match syslog severities, where a lower number means more severe.
    /// </summary>
    public enum Level : int
    {
        Emergency,
        Alert,
        Critical,
        Error,
        Warning,
        Notice,
        Information,
        Debug
    };

    #endregion


    #region Log Formater
    internal interface ILogFormat
    {
        string GetFormatted();
    }
    #endregion
}
