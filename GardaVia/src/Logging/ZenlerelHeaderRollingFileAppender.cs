using log4net.Appender;
using log4net.Repository.Hierarchy;



namespace GardaVia.Logging
{
    /// <summary>
    /// Custom Header writer if you prefer using this appender than the layout.
    /// Only to be added to file appenders.
    /// </summary>
    public class ZenlerelHeaderRollingFileAppender : RollingFileAppender
    {
        /// <summary>
        /// This writes the header cleanly
        /// </summary>
        protected override void WriteHeader()
        {
            try
            {
                // The header is written only when the locked file is empty. This stops restarts
                // and other processes that append to the same file from repeating it.
                if (this.LockingModel.AcquireLock().Length == 0) //When this is the first process starting logging with this file.
                    base.WriteHeader();
            }
            finally
            {
                // The lock is released even if writing the header throws.
                this.LockingModel.ReleaseLock();
            }
        }
    }
}
