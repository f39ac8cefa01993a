/*
 * Three task states, numbered 0 to 2 in declaration order.
 */
namespace LogForwarder.Task
{
    public enum TaskStatus
    {
        Waiting,
        Running,
        Stopped
    }
}
