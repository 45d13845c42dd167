/*
 * Binds one polling job's context to a job instance so a scheduler can run that job against a PLC.
 * The constructor resolves the job object once, and each ExecuteAsync call passes that same
 * instance the shared context, with its field data and scheduler name.
 */
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Interfaces;
using S7.DataLink.Core.Interfaces.Internal;
using S7.Net;

namespace S7.DataLink.Core.Client
{
    internal class DataJobClient : IDataJobClient
    {
        private readonly IPollingJobContext _context;
        private readonly IPollingJob _job;

        public Type JobType { get; }

        public string Name => _context.Name;

        public bool IsSignal { get; }

        public TimeSpan Interval { get; }

        public void AddData(string fieldName, object fieldValue)
        {
            _context.AddOrUpdateField(fieldName, fieldValue);
        }

        public DataJobClient(IPollingJobContext context, Type jobType)
        {
            _context = context;
            // Copied once. A later change to the context's interval or signal flag does not reach
            // this client, and the scheduler groups jobs into triggers by these copies.
            IsSignal = context.IsSignal;
            Interval = context.Interval;
            JobType = jobType;

            _job = ServiceCollectionExtensions.GetPollingJobService(jobType);
        }

        public void SetSchedulerName(string schedulerName)
        {
            _context.SchedulerName = schedulerName;
        }

        public Task ExecuteAsync(Plc plc, CancellationToken cancellationToken)
        {
            return _job.ExecuteAsync(plc, _context, cancellationToken);
        }
    }
}
