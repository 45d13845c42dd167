namespace S7.DataLink.Core.Interfaces.Internal
{
    internal interface IDataSchedulerClient : IDataScheduler, IDisposable
    {
        /// <summary>
        /// Starts the scheduler loop in the background and returns at once.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the loop and closes the PLC; false when the loop could not be stopped.
        /// </summary>
        Task<bool> StopAsync();
    }
}
