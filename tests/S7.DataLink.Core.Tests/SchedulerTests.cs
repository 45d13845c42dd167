/*
 * Drives the scheduler manager end to end against a PlcServer started on port 0 and reached
 * through the port it reports. Each test registers the library in a service collection and adds a
 * named scheduler. It then attaches jobs built with DataJobBuilder, waits for runs it can observe,
 * and removes the scheduler so its connection and loop stop. The job classes keep what they see in
 * static or shared state. For that reason, results are looked up by job name, and every test
 * removes its scheduler before the next test reuses the same statics.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PlcSimulator;
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Exceptions;
using S7.DataLink.Core.Interfaces;
using S7.Net;

namespace S7.DataLink.Core.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// Has no parameterless constructor, so only the container can create it.
        /// </summary>
        public class ContainerJob : IPollingJob
        {
            /// <summary>
            /// This is a public field rather than a property so that Interlocked can take it by
            /// ref. The scheduler increments it while the test thread reads it in a polling loop.
            /// </summary>
            public int RunCount;

            public ContainerJob(IDataSchedulerManager manager)
            {
            }

            public Task ExecuteAsync(Plc plc, IPollingJobContext context, CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref RunCount);
                return Task.CompletedTask;
            }
        }

        public class FailingJob : IPollingJob
        {
            public Task ExecuteAsync(Plc plc, IPollingJobContext context, CancellationToken cancellationToken)
            {
                // This throws on every run. The test expects that error to be logged under a
                // category ending in DataTriggerModel while the other jobs keep running.
                throw new InvalidOperationException("任务失败");
            }
        }

        /// <summary>
        /// Overruns the job timeout on its first run, ignoring its token, then reports whether the
        /// PLC connection is open.
        /// </summary>
        public class SlowJob : IPollingJob
        {
            /// <summary>
            /// The list is static and never cleared, so the empty-list check below is true only on
            /// the very first run in the whole test session.
            /// </summary>
            public static readonly List<bool> ConnectedAtRun = [];

            public async Task ExecuteAsync(Plc plc, IPollingJobContext context, CancellationToken cancellationToken)
            {
                if (ConnectedAtRun.Count == 0)
                {
                    // The token is not passed here, so the 700 ms delay runs past the 200 ms
                    // JobTimeout that the errors test sets.
                    await Task.Delay(700);
                }

                // The state is recorded after the delay, so the first entry shows the connection
                // as it is after the scheduler has reacted to the overrun.
                ConnectedAtRun.Add(plc.IsConnected);
            }
        }

        [Fact]
        public async Task UseS7DataLink_SetsConsoleLoggerAndCreatesJobsFromContainer()
        {
            // This clears any logger factory a previous test installed. The later NotNull check
            // then shows that UseS7DataLink supplies a logger by itself, since no logging is
            // registered in this container.
            LoggerContext.UseLoggerFactory(null!);
            // ContainerJob is registered as a singleton, so the instance the scheduler resolves is
            // the same one whose RunCount the test reads.
            var provider = new ServiceCollection().AddS7DataLink().AddSingleton<ContainerJob>().BuildServiceProvider();
            var job = provider.GetRequiredService<ContainerJob>();

            new ApplicationBuilder(provider).UseS7DataLink();

            Assert.NotNull(LoggerContext.CreateLogger<SchedulerTests>());
            var manager = provider.GetRequiredService<IDataSchedulerManager>();
            // Two resolutions return the same instance, so the manager is a singleton.
            Assert.Same(manager, provider.GetRequiredService<IDataSchedulerManager>());

            using var server = new PlcServer(0);
            var scheduler = manager.AddScheduler(TestHost.Config("host", server.Port));
            scheduler.AddDataJob(DataJobBuilder.Create<ContainerJob>("container").WithInterval(100).Build());
            await TestHost.WaitUntil(() => job.RunCount > 0);
            // The scheduler is removed while the server is still alive, before the using scope
            // disposes the server.
            Assert.True(await manager.RemoveSchedulerAsync("host"));
        }

        [Fact]
        public async Task AddScheduler_ChecksConfigAndFindsScheduler()
        {
            var (manager, _) = TestHost.Create();
            using var server = new PlcServer(0);

            var config = TestHost.Config("find", server.Port);
            // Each bad value is set alone and restored before the next one, so each throw names
            // exactly one parameter. A zero timeout is rejected, but a zero ReconnectDelay is
            // accepted further down; only a negative one fails.
            config.ConnectTimeout = TimeSpan.Zero;
            Assert.Equal("ConnectTimeout", Assert.Throws<ArgumentOutOfRangeException>(() => manager.AddScheduler(config)).ParamName);
            config.ConnectTimeout = TimeSpan.FromSeconds(1);
            config.JobTimeout = TimeSpan.Zero;
            Assert.Equal("JobTimeout", Assert.Throws<ArgumentOutOfRangeException>(() => manager.AddScheduler(config)).ParamName);
            config.JobTimeout = TimeSpan.FromSeconds(1);
            config.ReconnectDelay = TimeSpan.FromMilliseconds(-1);
            Assert.Equal("ReconnectDelay", Assert.Throws<ArgumentOutOfRangeException>(() => manager.AddScheduler(config)).ParamName);
            // None of the rejected adds left a scheduler registered under the name.
            Assert.False(manager.HasScheduler("find"));

            config.ReconnectDelay = TimeSpan.Zero;
            var scheduler = manager.AddScheduler(config);

            Assert.Equal("find", scheduler.Name);
            Assert.Same(scheduler, manager.GetScheduler("find"));
            Assert.True(manager.TryGetScheduler("find", out var found));
            Assert.Same(scheduler, found);
            Assert.True(manager.HasScheduler("find"));
            Assert.False(manager.TryGetScheduler("other", out _));
            Assert.Throws<KeyNotFoundException>(() => manager.GetScheduler("other"));
            // A second config with a name already in use throws rather than replacing the existing
            // scheduler.
            Assert.Throws<DataLinkException>(() => manager.AddScheduler(TestHost.Config("find", server.Port)));

            await manager.RemoveSchedulerAsync("find");
        }

        [Fact]
        public async Task RemoveScheduler_StopsItAndFreesTheName()
        {
            var (manager, _) = TestHost.Create();
            using var server = new PlcServer(0);
            var scheduler = manager.AddScheduler(TestHost.Config("remove", server.Port));
            // RecordingJob keeps its runs in a static queue across tests, so every test gives its
            // job a unique name.
            scheduler.AddDataJob(DataJobBuilder.Create<RecordingJob>("remove-job").WithInterval(100).Build());
            await TestHost.WaitUntil(() => RecordingJob.Of("remove-job").Length > 0);

            Assert.True(await manager.RemoveSchedulerAsync("remove"));

            Assert.False(manager.HasScheduler("remove"));
            // The Plc captured during a run is checked after removal, which shows that removing
            // the scheduler closes the connection its jobs used.
            Assert.False(RecordingJob.Of("remove-job")[0].Plc.IsConnected);
            var runs = RecordingJob.Of("remove-job").Length;
            // 300 ms covers three 100 ms intervals, so an unchanged run count shows the loop has
            // stopped.
            await Task.Delay(300);
            Assert.Equal(runs, RecordingJob.Of("remove-job").Length);
            // Removing a name that was never added is expected to return true, not throw.
            Assert.True(await manager.RemoveSchedulerAsync("unknown"));
            manager.AddScheduler(TestHost.Config("remove", server.Port));
            Assert.True(await manager.RemoveSchedulerAsync("remove"));
        }

        [Fact]
        public async Task DataJobBuilder_BuildsJobWithIntervalAndData()
        {
            var (manager, _) = TestHost.Create();

            // Both overloads are expected to raise 20 ms and 50 ms to 100 ms. Calling no
            // WithInterval at all gives 1 second.
            Assert.Equal(TimeSpan.FromMilliseconds(100), DataJobBuilder.Create<RecordingJob>("a").WithInterval(20).Build().Interval);
            Assert.Equal(TimeSpan.FromMilliseconds(100), DataJobBuilder.Create<RecordingJob>("a").WithInterval(TimeSpan.FromMilliseconds(50)).Build().Interval);
            Assert.Equal(TimeSpan.FromSeconds(1), DataJobBuilder.Create<RecordingJob>("a").Build().Interval);

            // RecordingJob is not in the container, so Build creates it with Activator.
            var job = DataJobBuilder.Create<RecordingJob>("built")
                .IsSignal()
                .UseData("Address", "DB2.0")
                .UseData(new Dictionary<string, object> { ["Value"] = 5 })
                .UseData(new { Note = (string?)null, Count = 3 })
                .Build();

            Assert.Equal("built", job.Name);
            Assert.Equal(typeof(RecordingJob), job.JobType);
            Assert.True(job.IsSignal);

            using var server = new PlcServer(0);
            manager.AddScheduler(TestHost.Config("build", server.Port)).AddDataJob(job);
            await TestHost.WaitUntil(() => RecordingJob.Of("built").Length > 0);
            var run = RecordingJob.Of("built")[0];

            // The value 5 comes from the dictionary overload and is written at DB2.0 from the
            // key/value overload. Together with Count from the anonymous object, this shows that
            // all three forms of UseData merge into one data set. The null member is expected to
            // read back as an empty string.
            Assert.Equal(5, run.ReadBack);
            Assert.Equal("", run.Data["Note"]);
            Assert.Equal(3, run.Data["Count"]);
            await manager.RemoveSchedulerAsync("build");
        }

        [Fact]
        public async Task Scheduler_ManagesItsJobs()
        {
            var (manager, _) = TestHost.Create();
            using var server = new PlcServer(0);
            var scheduler = manager.AddScheduler(TestHost.Config("jobs", server.Port));
            var job = DataJobBuilder.Create<RecordingJob>("managed").Build();

            scheduler.AddDataJob(job);

            Assert.True(scheduler.HasDataJob("managed"));
            Assert.True(scheduler.TryGetDataJob("managed", out var found));
            Assert.Same(job, found);
            // A job with a name already in use is rejected even when its job type differs.
            Assert.Throws<DataLinkException>(() => scheduler.AddDataJob(DataJobBuilder.Create<FailingJob>("managed").Build()));
            scheduler.RemoveDataJob("managed");
            Assert.False(scheduler.HasDataJob("managed"));
            Assert.False(scheduler.TryGetDataJob("managed", out _));
            await manager.RemoveSchedulerAsync("jobs");
        }

        [Fact]
        public async Task IntervalJob_RunsEveryIntervalWithItsData()
        {
            var (manager, _) = TestHost.Create();
            using var server = new PlcServer(0);
            var job = DataJobBuilder.Create<RecordingJob>("interval").WithInterval(100).UseData("Address", "DB3.0").UseData("Value", 11).Build();
            manager.AddScheduler(TestHost.Config("interval-scheduler", server.Port)).AddDataJob(job);
            await TestHost.WaitUntil(() => RecordingJob.Of("interval").Length >= 3);

            // The data is changed after the job is scheduled. Waiting for a run that reads back 22
            // shows that later runs see the overwritten Value.
            job.AddData("Value", 22);
            await TestHost.WaitUntil(() => RecordingJob.Of("interval").Any(x => x.ReadBack == 22));
            await manager.RemoveSchedulerAsync("interval-scheduler");

            var runs = RecordingJob.Of("interval");
            Assert.All(runs, x => Assert.Equal("interval-scheduler", x.SchedulerName));
            // The first run still carries the original value, 11.
            Assert.Equal(11, runs[0].ReadBack);
            // Consecutive runs must be at least 90 ms apart, which allows 10 ms of slack under the
            // 100 ms interval.
            Assert.All(runs.Zip(runs.Skip(1)), x => Assert.True(x.Second.Time - x.First.Time >= TimeSpan.FromMilliseconds(90)));
        }

        [Fact]
        public async Task SignalJob_RunsOnceAndIsDropped_AnIntervalJobOfEqualIntervalStays()
        {
            var (manager, _) = TestHost.Create();
            using var server = new PlcServer(0);
            var scheduler = manager.AddScheduler(TestHost.Config("signal", server.Port));
            // Both jobs use the same 200 ms interval, so IsSignal is the only difference between
            // them.
            scheduler.AddDataJob(DataJobBuilder.Create<RecordingJob>("signal-job").WithInterval(200).IsSignal().Build());
            scheduler.AddDataJob(DataJobBuilder.Create<RecordingJob>("beside-signal").WithInterval(200).Build());

            // Three runs of the interval job take about 600 ms. That is long enough for the signal
            // job to have run again if it had not been dropped.
            await TestHost.WaitUntil(() => !scheduler.HasDataJob("signal-job") && RecordingJob.Of("beside-signal").Length >= 3);

            Assert.Single(RecordingJob.Of("signal-job"));
            Assert.True(scheduler.HasDataJob("beside-signal"));
            await manager.RemoveSchedulerAsync("signal");
        }

        [Fact]
        public async Task FailingAndOverrunningJobs_AreLoggedAndTheOthersGoOn()
        {
            var (manager, logs) = TestHost.Create();
            using var server = new PlcServer(0);
            var config = TestHost.Config("errors", server.Port);
            // A 200 ms JobTimeout is shorter than SlowJob's 700 ms first run, so that run
            // overruns.
            config.JobTimeout = TimeSpan.FromMilliseconds(200);
            config.ReconnectDelay = TimeSpan.FromSeconds(1);
            var scheduler = manager.AddScheduler(config);
            scheduler.AddDataJob(DataJobBuilder.Create<FailingJob>("failing").WithInterval(100).Build());
            scheduler.AddDataJob(DataJobBuilder.Create<RecordingJob>("healthy").WithInterval(100).Build());
            scheduler.AddDataJob(DataJobBuilder.Create<SlowJob>("slow").IsSignal().Build());

            await TestHost.WaitUntil(() => !scheduler.HasDataJob("slow"));
            var runs = RecordingJob.Of("healthy").Length;
            // Waiting for one more healthy run after the slow job is gone shows that the failure
            // and the overrun did not stop the other jobs.
            await TestHost.WaitUntil(() => RecordingJob.Of("healthy").Length > runs);
            await manager.RemoveSchedulerAsync("errors");

            Assert.Contains(logs.Errors, x => x.Category.EndsWith("DataTriggerModel") && x.Exception is InvalidOperationException);
            // The timeout is expected two levels down: the logged exception wraps a
            // PlcCommunicationException, which in turn wraps a TimeoutException or
            // OperationCanceledException.
            Assert.Contains(logs.Errors, x => x.Category.EndsWith("DataSchedulerClient") && x.Exception?.InnerException is PlcCommunicationException { InnerException: TimeoutException or OperationCanceledException });
            // The overrun closed the connection; the job's second run found it open again.
            Assert.Equal([false, true], SlowJob.ConnectedAtRun);
        }

        [Fact]
        public async Task Scheduler_ReconnectsWhenThePlcAnswersAgain()
        {
            var (manager, logs) = TestHost.Create();
            int port;
            // Starting and then disposing a probe server yields a port with nothing listening on
            // it, so the scheduler's first connects fail.
            using (var probe = new PlcServer(0))
            {
                port = probe.Port;
            }

            var scheduler = manager.AddScheduler(TestHost.Config("reconnect", port));
            scheduler.AddDataJob(DataJobBuilder.Create<RecordingJob>("reconnect-job").WithInterval(100).Build());

            // Unreachable at first.
            await TestHost.WaitUntil(() => logs.Errors.Any(x => x.Exception is PlcException { ErrorCode: ErrorCode.ConnectionError }));
            // No using here, because this server is disposed explicitly below to drop the live
            // connection.
            var server = new PlcServer(port);
            await TestHost.WaitUntil(() => RecordingJob.Of("reconnect-job").Length > 0);

            // Dropped while connected.
            server.Dispose();
            // The error count is taken first, so only failures logged after the drop satisfy the
            // wait.
            var failures = logs.Errors.Count;
            await TestHost.WaitUntil(() => logs.Errors.Count > failures);
            var runs = RecordingJob.Of("reconnect-job").Length;
            // The scheduler is removed inside this scope, so it stops before the third server goes
            // away.
            using (new PlcServer(port))
            {
                await TestHost.WaitUntil(() => RecordingJob.Of("reconnect-job").Length > runs);
                await manager.RemoveSchedulerAsync("reconnect");
            }
        }
    }
}
