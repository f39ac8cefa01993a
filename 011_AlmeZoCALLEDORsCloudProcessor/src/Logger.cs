/*
 * Sets up one shared log4net logger named "sCloudProcessor" on first use, and lets code look up
 * the name of the method that called it.
 */
using log4net;
using log4net.Config;
using System.Diagnostics;
 
namespace AlmeZo.CALLEDOR.sCloudProcessor
{
    class Logger
    {
        static Logger()
        {
            XmlConfigurator.Configure();
            s_logger = LogManager.GetLogger("sCloudProcessor");
        }

        public static ILog Instance
        {
            get
            {
                return s_logger;
            }
        }
		

		public static string GetCallerName()
        {
            // Frame 0 is GetCallerName itself, so frame 1 is the method that called it.
            return new StackTrace().GetFrame(1).GetMethod().Name;
        }
        /// <summary>
        /// This initializer runs before the static constructor body, so the constructor's
        /// assignment is the value that stays.
        /// </summary>
        private static log4net.ILog s_logger = null;
    }
}
