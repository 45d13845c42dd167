/*
 * Start runs RunAsync on the thread pool. RunAsync creates the Plc from the context's config and
 * loops until the shared token is cancelled: it connects when needed, runs a snapshot of the
 * context's triggers in turn, calls RemoveSignalTrigger and waits RunCycle. A communication
 * failure closes the connection and makes that wait ReconnectDelay instead; other errors are
 * logged and the loop goes on. StopAsync and Dispose cancel that token and close the Plc kept in
 * _plc, while the job calls go straight to DataSchedulerContext.
 */
using Microsoft.Extensions.Logging;
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Exceptions;
using S7.DataLink.Core.Interfaces;
using S7.DataLink.Core.Interfaces.Internal;
using S7.Net;
using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core.Client
{
    /// <summary>
    /// Runs one scheduler: a single PLC connection and one background loop over the triggers that
    /// the context holds.
    /// </summary>
    internal class DataSchedulerClient : IDataSchedulerClient
    {
        private readonly DataSchedulerContext _context;
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        private readonly ILogger<DataSchedulerClient> _logger;

        /// <summary>
        /// Null until Start; StopAsync awaits it, so a stop returns only after the loop has left.
        /// </summary>
        private Task? _loopTask;
        /// <summary>
        /// Set by RunAsync and read by StopAsync and Dispose; null while no loop has begun.
        /// </summary>
        private Plc? _plc;

        public DataSchedulerClient(DataSchedulerContext context)
        {
            _context = context;
            _logger = LoggerContext.CreateLogger<DataSchedulerClient>();
        }

        public string Name => _context.Config.Name;

        public void AddDataJob(IDataJob job)
        {
            // Every IDataJob comes from DataJobBuilder.Build, which creates a DataJobClient.
            _context.AddDataJob((IDataJobClient)job);
        }

        public void RemoveDataJob(string jobName)
        {
            _context.RemoveDataJob(jobName);
        }

        public bool HasDataJob(string jobName)
        {
            return _context.HasDataJob(jobName);
        }

        public bool TryGetDataJob(string jobName, [NotNullWhen(true)] out IDataJob? job)
        {
            var found = _context.TryGetDataJob(jobName, out var client);
            job = client;
            return found;
        }

        public void Start()
        {
            var token = _cancellationTokenSource.Token;
            // The token is taken here, so RunAsync never reads the source that Dispose disposes.
            _loopTask = Task.Run(() => RunAsync(token));
        }

        public async Task<bool> StopAsync()
        {
            _cancellationTokenSource.Cancel();

            try
            {
                if (_loopTask is not null)
                {
                    // Each cycle catches its own errors, and cancellation ends the loop normally,
                    // so a fault seen here comes from before the loop, such as building the Plc.
                    await _loopTask;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "调度器 {scheduler} 停止异常", Name);
                return false;
            }
            finally
            {
                _plc?.Close();
            }
        }

        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
            _plc?.Close();
            _cancellationTokenSource.Dispose();
        }

        private async Task RunAsync(CancellationToken token)
        {
            var config = _context.Config;
            // One Plc serves the whole loop; after a failure it is closed and then reopened in
            // place.
            var plc = _plc = new Plc(config.Type, config.Host, config.Port, config.Rack, config.Slot);

            while (!token.IsCancellationRequested)
            {
                var delay = config.RunCycle;

                try
                {
                    if (!plc.IsConnected)
                    {
                        await OpenAsync(plc, config.ConnectTimeout, token);
                    }

                    foreach (var trigger in _context.GetTriggersSnapshot())
                    {
                        await trigger.ExecuteAsync(plc, config.JobTimeout, token);
                    }

                    // Reached only when every trigger returned; after a failed cycle the signal
                    // trigger stays for the next one.
                    _context.RemoveSignalTrigger();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex) when (ex.IsPlcCommunicationException())
                {
                    _logger.LogError(ex, "调度器 {scheduler} 与 PLC {host}:{port} 通讯异常，{delay} 后重连", Name, config.Host, config.Port, config.ReconnectDelay);
                    // Closing makes IsConnected false, so the next cycle reopens the connection
                    // before any trigger runs.
                    plc.Close();
                    delay = config.ReconnectDelay;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "调度器 {scheduler} 运行异常", Name);
                }

                // A cancelled wait ends without throwing; the loop condition then stops the loop.
                await Task.Delay(delay, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }

        private async Task OpenAsync(Plc plc, TimeSpan timeout, CancellationToken token)
        {
            // Two limits apply: the linked source cancels OpenAsync after the timeout, and
            // WaitAsync stops waiting at that point even if OpenAsync ignores the token.
            using var connectTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            connectTokenSource.CancelAfter(timeout);

            try
            {
                // If the loop token itself is cancelled, the exception passes through unchanged,
                // so RunAsync stops rather than retries.
                await plc.OpenAsync(connectTokenSource.Token).WaitAsync(timeout, token);
            }
            catch (Exception ex) when (!token.IsCancellationRequested &&
                                       (ex is TimeoutException || ex is OperationCanceledException))
            {
                // An open past ConnectTimeout counts as a communication failure, so it is retried.
                throw new PlcCommunicationException($"调度器 “{Name}” 连接 PLC 超过 {timeout}。", ex);
            }
        }
    }
}
