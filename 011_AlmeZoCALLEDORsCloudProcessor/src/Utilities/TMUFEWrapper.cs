using System;
using System.Runtime.InteropServices;

namespace AlmeZo.CALLEDOR.Utilities
{
    /// <summary>
    /// The native URL-filter engine (libtmufe), initialised once per process.
    /// </summary>
    public static class TMUFEWrapper
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(TMUFEWrapper));

        /// <summary>
        /// "tmufe" is resolved by the runtime to the platform's library file name, such as
        /// libtmufe.so on Linux.
        /// </summary>
        [DllImport("tmufe")]
        private static extern int TmUfeInit();

        [DllImport("tmufe")]
        private static extern int TmUfeUninit();

        /// <summary>
        /// The native code is logged and returned unchanged; what it means is left to the caller.
        /// </summary>
        public static int InitTMUFE()
        {
            int ret = TmUfeInit();
            Logger.InfoFormat("InitTMUFE: {0}", ret);
            return ret;
        }

        public static int UninitTMUFE()
        {
            int ret = TmUfeUninit();
            Logger.InfoFormat("UninitTMUFE: {0}", ret);
            return ret;
        }
    }
}
