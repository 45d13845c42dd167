/*
 * Example job that builds a data point from the Address and Value fields of its context, writes
 * the value there, reads the same place back and logs the bytes it read as hex.
 */
using S7.DataLink.Core.Interfaces;
using S7.DataLink.Core.Models;
using S7.Net;
using System.Runtime.InteropServices;

namespace S7.DataLink.Example
{
    /// <summary>
    /// 写入任务数据中的数据点，并读回写入的字节
    /// </summary>
    public class WritePointJob(ILogger<WritePointJob> logger) : IPollingJob
    {
        /// <summary>
        /// 执行轮询任务
        /// </summary>
        public async Task ExecuteAsync(Plc plc, IPollingJobContext context, CancellationToken cancellationToken)
        {
            var point = new DataPointModel(context.GetString("Address")!, context["Value"]);
            await plc.WriteAsync(point.Area, point.AreaNumber, point.StartByte, point.Value, point.BitOffset, cancellationToken);

            // A bit is read back as its whole byte.
            var count = point.BitOffset >= 0 ? 1 : Marshal.SizeOf(point.Value);
            // For the interval job's int 1234, Marshal.SizeOf gives 4, so four bytes from
            // StartByte come back.
            var bytes = await plc.ReadBytesAsync(point.Area, point.AreaNumber, point.StartByte, count, cancellationToken);
            logger.LogInformation("任务 {job} 写入 {point}，读回 {bytes}", context.Name, point, Convert.ToHexString(bytes));
        }
    }
}
