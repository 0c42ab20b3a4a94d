/*
 * Disposal stops reconnecting, then under mutex unhooks both connection events and disposes the
 * connection, and only then disposes the task scheduler.
 */
namespace Reaver.Core.Infrastructure
{
    public abstract partial class CoreClient
    {
        /// <summary>
        /// Stops reconnecting, closes the connection and ends the scheduler's working thread.
        /// </summary>
        public virtual void Dispose()
        {
            StopReconnecting();
            lock (mutex)
            {
                CleanUpConnection();
            }
            taskScheduler.Dispose();
        }

        private void CleanUpConnection()
        {
            if (connection != null)
            {
                // Handlers are removed before Dispose, so a close raised while disposing never
                // reaches OnServiceClosed.
                connection.ServiceClosed -= OnServiceClosed;
                connection.RequestReceived -= OnRequestReceived;
                connection.Dispose();
                // Clearing the field makes a second call do nothing.
                connection = null;
            }
        }
    }
}
