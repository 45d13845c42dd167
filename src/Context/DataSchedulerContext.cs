/*
 * Holds the triggers that one scheduler runs and places each added job into one of them.
 * Non-signal jobs with equal intervals share a trigger. Each signal job gets a trigger of its own,
 * which can be dropped once it has run. One SemaphoreSlim guards the trigger list in every member.
 * Lookups by job name search every trigger, because job names are unique across the whole
 * scheduler.
 */
using S7.DataLink.Core.Exceptions;
using S7.DataLink.Core.Interfaces.Internal;
using S7.DataLink.Core.Models;
using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core.Context
{
    internal class DataSchedulerContext
    {
        private readonly List<DataTriggerModel> _triggers;
        /// <summary>
        /// SemaphoreSlim is not reentrant, so members must not call each other while holding it.
        /// That is why AddDataJob repeats the duplicate-name check instead of calling HasDataJob.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public DataSchedulerContext(DataSchedulerConfig config)
        {
            Config = config;
            _triggers = [];
        }

        public DataSchedulerConfig Config { get; }

        internal int TriggerCount
        {
            get
            {
                _semaphore.Wait();

                try
                {
                    return _triggers.Count;
                }
                finally
                {
                    _semaphore.Release();
                }
            }
        }

        public bool HasDataJob(string jobName)
        {
            _semaphore.Wait();

            try
            {
                return _triggers.Any(x => x.HasDataJob(jobName));
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public bool TryGetDataJob(string jobName, [NotNullWhen(true)] out IDataJobClient? job)
        {
            _semaphore.Wait();

            try
            {
                foreach (var trigger in _triggers)
                {
                    if (trigger.TryGetDataJob(jobName, out job))
                    {
                        return true;
                    }
                }

                job = null;
                return false;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns a copy so callers can run triggers without holding the lock; the trigger objects
        /// themselves are still shared.
        /// </summary>
        public DataTriggerModel[] GetTriggersSnapshot()
        {
            _semaphore.Wait();

            try
            {
                return _triggers.ToArray();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void AddDataJob(IDataJobClient job)
        {
            _semaphore.Wait();

            try
            {
                // A duplicate name is rejected even when its interval differs from the existing
                // job's.
                if (_triggers.Any(x => x.HasDataJob(job.Name)))
                {
                    throw new DataLinkException($"调度器 “{Config.Name}” 中已存在任务 “{job.Name}”。");
                }

                // Set before the job becomes reachable through any trigger.
                job.SetSchedulerName(Config.Name);

                if (job.IsSignal)
                {
                    var trigger = new DataTriggerModel(job.Interval, true);
                    trigger.AddDataJob(job);
                    _triggers.Add(trigger);
                    return;
                }

                // Non-signal jobs with equal intervals share one trigger. A signal trigger never
                // matches, since IsTrigger is false for it.
                var existingTrigger = _triggers.FirstOrDefault(x => x.IsTrigger(job.Interval));
                // Example: jobs with intervals of 500 ms, 500 ms and 1000 ms end up in two
                // triggers, the first holding two jobs.
                if (existingTrigger is null)
                {
                    var trigger = new DataTriggerModel(job.Interval, false);
                    trigger.AddDataJob(job);
                    _triggers.Add(trigger);
                    return;
                }

                existingTrigger.AddDataJob(job);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void RemoveDataJob(string jobName)
        {
            _semaphore.Wait();

            try
            {
                var trigger = _triggers.FirstOrDefault(x => x.HasDataJob(jobName));
                if (trigger is null)
                {
                    return;
                }

                trigger.RemoveDataJob(jobName);

                // A trigger left with no jobs is dropped, so removing a signal job also removes
                // its trigger. An unknown name changes nothing.
                if (trigger.Count == 0)
                {
                    _triggers.Remove(trigger);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void RemoveSignalTrigger()
        {
            _semaphore.Wait();

            try
            {
                // Removes only signal triggers that have completed a pass; interval triggers stay.
                _triggers.RemoveAll(x => x.CanRemove);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
