/*
 * Internal side of a job, which the scheduler names and runs against its Plc.
 */
using S7.Net;

namespace S7.DataLink.Core.Interfaces.Internal
{
    internal interface IDataJobClient : IDataJob
    {
        void SetSchedulerName(string schedulerName);

        Task ExecuteAsync(Plc plc, CancellationToken cancellationToken);
    }
}
