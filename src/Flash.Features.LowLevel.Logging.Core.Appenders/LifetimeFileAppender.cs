/*
 * Writes the rolling file's header only when the locked stream is still empty, and always releases
 * the lock afterwards.
 */
using log4net.Appender;

namespace Flash.Features.LowLevel.Logging.Core.Appenders
{
    public class LifetimeFileAppender : RollingFileAppender
    {
        protected override void WriteHeader()
        {
            try
            {
                // A length above zero means earlier content, and so a header, already exists.
                if (LockingModel.AcquireLock().Length == 0)
                    base.WriteHeader();
            }
            finally
            {
                LockingModel.ReleaseLock();
            }
        }
    }
}
