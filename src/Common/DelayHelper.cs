using System.Threading;
using NLog;

namespace Ixvotor.Core.Common
{
    public static class DelayHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Blocks the calling thread for the given time.
        /// </summary>
        public static void Sleep(int milliseconds, string caller)
        {
            logger.Trace($"{caller} sleeps {milliseconds}ms");
            Thread.Sleep(milliseconds);
        }
    }
}
