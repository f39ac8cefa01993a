/*
 * Creates and caches one instance per type argument on first request, under a lock on typeof(T);
 * only objects obtained through GetInstance are shared.
 */
namespace LogForwarder.Utilities
{
    internal class GenericSingleton<T> where T : class, new()
    {
        private static T instance;

        public static T GetInstance()
        {
            lock (typeof(T))
            {
                if (instance == null)
                {
                    instance = new T();
                }
                return instance;
            }
        }
    }
}
