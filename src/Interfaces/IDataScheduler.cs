using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core.Interfaces
{
    /// <summary>
    /// 调度器
    /// </summary>
    public interface IDataScheduler
    {
        /// <summary>
        /// 调度器名称
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 添加调度任务
        /// </summary>
        /// <param name="job">由 DataJobBuilder 构建的任务</param>
        /// <exception cref="Exceptions.DataLinkException">DataLinkException</exception>
        void AddDataJob(IDataJob job);

        /// <summary>
        /// 移除调度任务
        /// </summary>
        /// <param name="jobName">任务名称</param>
        void RemoveDataJob(string jobName);

        /// <summary>
        /// 是否存在指定名称任务
        /// </summary>
        /// <param name="jobName">任务名称</param>
        /// <returns></returns>
        bool HasDataJob(string jobName);

        /// <summary>
        /// 尝试通过任务名称获取任务
        /// </summary>
        /// <param name="jobName">任务名称</param>
        /// <param name="job">任务对象</param>
        /// <returns></returns>
        bool TryGetDataJob(string jobName, [NotNullWhen(true)] out IDataJob? job);
    }
}
