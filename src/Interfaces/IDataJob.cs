namespace S7.DataLink.Core.Interfaces
{
    /// <summary>
    /// 调度任务
    /// </summary>
    public interface IDataJob
    {
        /// <summary>
        /// 轮询任务名称
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 轮询任务类型
        /// </summary>
        Type JobType { get; }

        /// <summary>
        /// 是否为信号任务
        /// </summary>
        bool IsSignal { get; }

        /// <summary>
        /// 轮询任务执行间隔
        /// </summary>
        TimeSpan Interval { get; }

        /// <summary>
        /// 添加或更新任务数据
        /// </summary>
        /// <param name="fieldName">名称</param>
        /// <param name="fieldValue">值</param>
        void AddData(string fieldName, object fieldValue);
    }
}
