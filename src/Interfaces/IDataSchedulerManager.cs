using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core.Interfaces
{
    /// <summary>
    /// 调度器管理
    /// </summary>
    public interface IDataSchedulerManager
    {
        /// <summary>
        /// 通过调度器名称获取调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <returns>调度器对象</returns>
        IDataScheduler GetScheduler(string name);

        /// <summary>
        /// 尝试通过调度器名称获取调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <param name="scheduler">调度器对象</param>
        /// <returns></returns>
        bool TryGetScheduler(string name, [NotNullWhen(true)] out IDataScheduler? scheduler);

        /// <summary>
        /// 是否存在指定名称调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <returns></returns>
        bool HasScheduler(string name);

        /// <summary>
        /// 添加调度器
        /// </summary>
        /// <param name="config">调度器配置</param>
        /// <returns></returns>
        /// <exception cref="Exceptions.DataLinkException">DataLinkException</exception>
        IDataScheduler AddScheduler(DataSchedulerConfig config);

        /// <summary>
        /// 移除指定名称调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <returns></returns>
        Task<bool> RemoveSchedulerAsync(string name);
    }
}
