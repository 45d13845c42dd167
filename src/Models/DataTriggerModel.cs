/*
 * Groups jobs that run on one schedule and runs them in turn against a PLC. An interval trigger
 * holds jobs sharing one interval, while a signal trigger becomes removable after its first
 * completed pass. ExecuteAsync is called repeatedly and returns at once until the interval since
 * the last completed pass has elapsed. It then runs a snapshot of the jobs, each under its own
 * timeout.
 */
using Microsoft.Extensions.Logging;
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Exceptions;
using S7.DataLink.Core.Interfaces.Internal;
using S7.Net;
using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core.Models
{
    internal class DataTriggerModel
    {
        private bool _executed = false;
        private readonly bool _isSignal;
        private readonly TimeSpan _interval;
        private readonly Dictionary<string, IDataJobClient> _pollingJobs;
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        /// <summary>
        /// Starts at DateTime's default value, so the first call always runs.
        /// </summary>
        private DateTime _nextExecutionTime;

        private readonly ILogger<DataTriggerModel> _logger;

        public DataTriggerModel(TimeSpan interval, bool isSignal = false)
        {
            _interval = interval;
            _isSignal = isSignal;
            _pollingJobs = new Dictionary<string, IDataJobClient>();

            _logger = LoggerContext.CreateLogger<DataTriggerModel>();
        }

        public bool IsTrigger(TimeSpan interval)
        {
            return !_isSignal && interval.Equals(_interval);
        }

        public bool HasDataJob(string jobName)
        {
            _semaphore.Wait();

            try
            {
                return _pollingJobs.ContainsKey(jobName);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// True only for a signal trigger after a pass that ended without a communication failure
        /// or cancellation.
        /// </summary>
        public bool CanRemove => _isSignal && _executed;

        public int Count
        {
            get
            {
                _semaphore.Wait();

                try
                {
                    return _pollingJobs.Count;
                }
                finally
                {
                    _semaphore.Release();
                }
            }
        }

        public bool TryGetDataJob(string jobName, [NotNullWhen(true)] out IDataJobClient? job)
        {
            _semaphore.Wait();

            try
            {
                return _pollingJobs.TryGetValue(jobName, out job);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private KeyValuePair<string, IDataJobClient>[] GetDataJobsSnapshot()
        {
            _semaphore.Wait();

            try
            {
                return _pollingJobs.ToArray();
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
                _pollingJobs[job.Name] = job;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void RemoveDataJob(string name)
        {
            _semaphore.Wait();

            try
            {
                _pollingJobs.Remove(name);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task ExecuteAsync(Plc plc, TimeSpan jobTimeout, CancellationToken token)
        {
            if (DateTime.Now < _nextExecutionTime)
            {
                return;
            }

            // Iterates a copy, so jobs can be added or removed during a run without the semaphore
            // being held across awaits.
            foreach (var job in GetDataJobsSnapshot())
            {
                try
                {
                    await ExecuteJobAsync(plc, job.Value, jobTimeout, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation of the scheduler itself propagates unchanged and ends the pass.
                    throw;
                }
                catch (Exception ex) when (ex.IsPlcCommunicationException())
                {
                    // A communication failure aborts the remaining jobs and skips the bookkeeping
                    // below, so the trigger runs again on the next call instead of waiting a full
                    // interval.
                    throw new PlcCommunicationException($"调度任务 “{job.Key}” 与 PLC 通讯异常。", ex);
                }
                catch (Exception ex)
                {
                    // Any other job error is logged, and the next job still runs.
                    _logger.LogError(ex, "执行触发时间 {interval} 任务异常，异常任务 {task}", _interval, job.Key);
                }
            }

            _executed = true;
            // Measured from the end of the pass: with a 1 s interval and a pass ending at t = 5.3
            // s, the next pass may start at 6.3 s or later.
            _nextExecutionTime = DateTime.Now.Add(_interval);
        }

        private static async Task ExecuteJobAsync(Plc plc, IDataJobClient job, TimeSpan timeout, CancellationToken schedulerToken)
        {
            // Two limits apply. The linked token asks a cooperative job to stop after the timeout,
            // and WaitAsync stops waiting after the same timeout even when the job ignores its
            // token.
            using var jobTokenSource = CancellationTokenSource.CreateLinkedTokenSource(schedulerToken);
            jobTokenSource.CancelAfter(timeout);

            try
            {
                await job.ExecuteAsync(plc, jobTokenSource.Token).WaitAsync(timeout, schedulerToken);
            }
            catch (Exception ex) when (!schedulerToken.IsCancellationRequested &&
                                       (ex is TimeoutException ||
                                        ex is OperationCanceledException && jobTokenSource.IsCancellationRequested))
            {
                // Reached only for the job's own timeout, never for scheduler cancellation.
                // Cancelling signals the still-running job, and closing drops the connection that
                // the abandoned job may still be using.
                jobTokenSource.Cancel();

                try
                {
                    plc.Close();
                }
                catch
                {
                    /*
                     * 取消后的轮询任务可能仍持有 PLC 同步锁。
                     * 此处只做尽力关闭，避免关闭动作再次阻塞调度线程。
                     */
                }

                // Thrown as a communication exception so that ExecuteAsync aborts the pass instead
                // of only logging a slow job.
                throw new PlcCommunicationException($"调度任务 “{job.Name}” 执行超过 {timeout}。", ex);
            }
        }
    }
}
