/*
 * Describes one PLC connection and the timing a scheduler uses, and validates it when turned into
 * a scheduler. The constructors fix the name, host and run cycle, and default to an S7-1200 CPU on
 * port 102 with rack and slot 0. The timeouts and connection details are settable and are checked
 * when Build runs, which DataSchedulerManager.AddScheduler does.
 */
using S7.DataLink.Core.Client;
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Interfaces.Internal;
using S7.Net;

namespace S7.DataLink.Core
{
    /// <summary>
    /// 调度器配置
    /// </summary>
    public class DataSchedulerConfig
    {
        internal IDataSchedulerClient Build()
        {
            // Connect and job timeouts must be strictly positive, but a zero reconnect delay is
            // allowed. Any violation throws before a context or client is created.
            if (ConnectTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(ConnectTimeout), "PLC 连接超时时间必须大于零。");
            }

            if (JobTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(JobTimeout), "轮询任务超时时间必须大于零。");
            }

            if (ReconnectDelay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(ReconnectDelay), "PLC 重连等待时间不能小于零。");
            }

            // The context keeps a reference to this config and uses it as the scheduler's
            // configuration from here on.
            var context = new DataSchedulerContext(this);

            return new DataSchedulerClient(context);
        }

        /// <summary>
        /// 创建调度器配置
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <param name="host">PLC主机IP</param>
        public DataSchedulerConfig(string name, string host)
        {
            Name = name;
            Host = host;
            Type = CpuType.S71200;
            Port = 102;
            // This overload sets the run cycle to 1 ms, without the 100 ms floor that the other
            // two overloads apply.
            RunCycle = TimeSpan.FromMilliseconds(1);
        }

        /// <summary>
        /// 创建调度器配置
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <param name="host">PLC主机IP</param>
        /// <param name="cycle">主循环休眠时间（单位：毫秒）</param>
        public DataSchedulerConfig(string name, string host, int cycle)
        {
            Name = name;
            Host = host;
            Type = CpuType.S71200;
            Port = 102;
            // Example: cycle 20 gives 100 ms, cycle 500 gives 500 ms.
            RunCycle = cycle < 100 ? TimeSpan.FromMilliseconds(100) : TimeSpan.FromMilliseconds(cycle);
        }

        /// <summary>
        /// 创建调度器配置
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <param name="host">PLC主机IP</param>
        /// <param name="cycle">主循环休眠时间</param>
        public DataSchedulerConfig(string name, string host, TimeSpan cycle)
        {
            Name = name;
            Host = host;
            Type = CpuType.S71200;
            Port = 102;
            // The same 100 ms floor, compared on TotalMilliseconds, so fractional values below 100
            // ms are raised too.
            RunCycle = cycle.TotalMilliseconds < 100 ? TimeSpan.FromMilliseconds(100) : cycle;
        }

        /// <summary>
        /// 调度器名称
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// PLC主机IP
        /// </summary>
        public string Host { get; }

        /// <summary>
        /// PLC连接超时时间
        /// </summary>
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// 单个轮询任务执行超时时间
        /// </summary>
        public TimeSpan JobTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// PLC 通讯失败后的重连等待时间
        /// </summary>
        public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// 主循环休眠时间
        /// </summary>
        public TimeSpan RunCycle { get; }

        /// <summary>
        /// PLC 机架型号
        /// </summary>
        public CpuType Type { get; set; }

        /// <summary>
        /// PLC端口
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// PLC Rack
        /// </summary>
        public short Rack { get; set; }

        /// <summary>
        /// PLC Slot
        /// </summary>
        public short Slot { get; set; }
    }
}
