using S7.Net;

namespace S7.DataLink.Core.Interfaces
{
    /// <summary>
    /// 轮询任务
    /// </summary>
    public interface IPollingJob
    {
        /// <summary>
        /// 执行轮询任务
        /// </summary>
        /// <param name="plc">已连接的PLC</param>
        /// <param name="context">轮询任务上下文</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns></returns>
        Task ExecuteAsync(Plc plc, IPollingJobContext context, CancellationToken cancellationToken);
    }
}
