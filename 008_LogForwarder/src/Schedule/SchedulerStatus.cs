/*
 * States SimpleTimer stores as it moves between its wait loops, Unknown also after shutdown.
 */
namespace LogForwarder.Schedule
{
    public enum SchedulerStatus
    {
        Unknown,
        Pending,
        Scheduling,
        Triggering
    }
}
