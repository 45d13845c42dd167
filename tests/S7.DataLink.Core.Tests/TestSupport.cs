/*
 * Shared helpers for the scheduler tests. TestHost wires the library into a fresh service
 * provider, with a LogRecorder as the logging provider, and builds scheduler configs aimed at the
 * loopback address. LogRecorder keeps the category and exception of each error-level entry in a
 * concurrent queue that tests poll. RecordingJob performs a write-then-read round trip on the PLC
 * and appends a JobRun to a static queue. That queue is never cleared, so tests find their runs by
 * job name through Of.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using S7.DataLink.Core;
using S7.DataLink.Core.Interfaces;
using S7.DataLink.Core.Models;
using S7.Net;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;

// LoggerContext and the job provider are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S7.DataLink.Core.Tests
{
    internal static class TestHost
    {
        /// <summary>
        /// Joins the library as an app does, with a logger that records what it is given.
        /// </summary>
        public static (IDataSchedulerManager Manager, LogRecorder Logs) Create()
        {
            var logs = new LogRecorder();
            var provider = new ServiceCollection()
                .AddS7DataLink()
                .AddLogging(x => x.AddProvider(logs))
                .BuildServiceProvider();
            new ApplicationBuilder(provider).UseS7DataLink();

            return (provider.GetRequiredService<IDataSchedulerManager>(), logs);
        }

        public static DataSchedulerConfig Config(string name, int port)
        {
            // The config targets loopback on the test server's port, with a 200 ms ReconnectDelay;
            // callers may still change any field before passing it to AddScheduler.
            return new DataSchedulerConfig(name, IPAddress.Loopback.ToString(), 100)
            {
                Port = port,
                ReconnectDelay = TimeSpan.FromMilliseconds(200)
            };
        }

        public static async Task WaitUntil(Func<bool> condition)
        {
            // The condition is polled every 20 ms. Once 10 seconds pass without it holding, the
            // assertion fails the test.
            var deadline = DateTime.UtcNow.AddSeconds(10);

            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "等待超时");
                await Task.Delay(20);
            }
        }
    }

    internal sealed class LogRecorder : ILoggerProvider
    {
        public ConcurrentQueue<(string Category, Exception? Exception)> Errors { get; } = new();

        public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

        public void Dispose()
        {
        }

        private sealed class Logger(LogRecorder recorder, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // Only Error and above are kept, and state and formatter are ignored, so tests
                // match on category and exception alone.
                if (logLevel >= LogLevel.Error)
                {
                    recorder.Errors.Enqueue((category, exception));
                }
            }
        }
    }

    public record JobRun(string Name, string SchedulerName, Dictionary<string, object> Data, int ReadBack, DateTime Time, Plc Plc);

    /// <summary>
    /// Writes its Value at its Address (DB1.0 by default), reads it back and records the run.
    /// </summary>
    public class RecordingJob : IPollingJob
    {
        public static readonly ConcurrentQueue<JobRun> Runs = new();

        public static JobRun[] Of(string name) => Runs.Where(x => x.Name == name).ToArray();

        public async Task ExecuteAsync(Plc plc, IPollingJobContext context, CancellationToken cancellationToken)
        {
            // With no Address in the job data, the run uses DB1.0.
            var point = new DataPointModel(context.GetString("Address") ?? "DB1.0", context.GetInt32("Value"));
            await plc.WriteAsync(point.Area, point.AreaNumber, point.StartByte, point.Value, point.BitOffset, cancellationToken);
            // Four bytes are read back and decoded as a big-endian Int32, the PLC's byte order, to
            // give the value that was just written.
            var bytes = await plc.ReadBytesAsync(point.Area, point.AreaNumber, point.StartByte, 4, cancellationToken);
            // The timestamp is taken after the round trip, so the gaps between runs that tests
            // measure include the PLC I/O.
            Runs.Enqueue(new JobRun(context.Name, context.SchedulerName, context.ToDictionary(), BinaryPrimitives.ReadInt32BigEndian(bytes), DateTime.Now, plc));
        }
    }
}
