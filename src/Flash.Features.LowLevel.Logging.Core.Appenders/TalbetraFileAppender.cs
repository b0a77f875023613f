/*
 * Deletes the log file on close when nothing was written to it.
 */
using System.IO;
using log4net.Appender;

namespace Flash.Features.LowLevel.Logging.Core.Appenders
{
    public class TalbetraFileAppender : RollingFileAppender
    {
        protected override void OnClose()
        {
            // The path is saved first so the file can still be checked after closing.
            var path = File;

            base.OnClose();

            var file = new FileInfo(path);

            if (file.Exists && file.Length <= 0)
            {
                file.Delete();
            }
        }
    }
}
