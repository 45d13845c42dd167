namespace S7.DataLink.Core.Interfaces
{
    /// <summary>
    /// 轮询任务上下文
    /// </summary>
    public interface IPollingJobContext : IReadOnlyDictionary<string, object>
    {
        /// <summary>
        /// 调度器名称
        /// </summary>
        string SchedulerName { get; set; }

        /// <summary>
        /// 是否为信号任务
        /// </summary>
        bool IsSignal { get; }

        /// <summary>
        /// 轮询任务执行间隔
        /// </summary>
        TimeSpan Interval { get; }

        /// <summary>
        /// 轮询任务名称
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 添加或更新字段
        /// </summary>
        /// <param name="key">名称</param>
        /// <param name="value">值</param>
        void AddOrUpdateField(string key, object value);

        /// <summary>
        /// 移除字段
        /// </summary>
        /// <param name="key">名称</param>
        void RemoveField(string key);

        /// <summary>
        /// 获取值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns>泛型结果</returns>
        T? GetValue<T>(string key);

        /// <summary>
        /// 获取 String 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        string? GetString(string key);

        /// <summary>
        /// 获取 Boolean 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        bool GetBoolean(string key);

        /// <summary>
        /// 获取 Int16 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        short GetInt16(string key);

        /// <summary>
        /// 获取 Int32 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        int GetInt32(string key);

        /// <summary>
        /// 获取 Int64 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        long GetInt64(string key);

        /// <summary>
        /// 获取 UInt16 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        ushort GetUInt16(string key);

        /// <summary>
        /// 获取 UInt32 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        uint GetUInt32(string key);

        /// <summary>
        /// 获取 UInt64 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        ulong GetUInt64(string key);

        /// <summary>
        /// 获取 Single 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        float GetSingle(string key);

        /// <summary>
        /// 获取 Double 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        double GetDouble(string key);

        /// <summary>
        /// 获取 Decimal 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        decimal GetDecimal(string key);

        /// <summary>
        /// 获取 DateTime 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        DateTime GetDateTime(string key);

        /// <summary>
        /// 获取 TimeSpan 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        TimeSpan GetTimeSpan(string key);
    }
}
