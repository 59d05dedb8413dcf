/*
 * Provides one shared log4net logger, looked up once by a fixed name.
 */
namespace Pritatro.IMPRESReprogrammer.Loggerlib
{
    public class PritatroIMPRESLogger
    {
        public static log4net.ILog log;
        /// <summary>
        /// Runs before the first access to log, so log is already set.
        /// </summary>
        static PritatroIMPRESLogger()
        {
            log = log4net.LogManager.GetLogger("PritatroIMPRES");
        }
    }
}
