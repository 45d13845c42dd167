using S7.DataLink.Core.Interfaces;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core.Context
{
    /// <summary>
    /// 轮询任务上下文
    /// </summary>
    public class PollingJobContext : IPollingJobContext
    {
        /// <summary>
        /// A concurrent map, because the job reads its data while callers may be adding fields
        /// through AddData.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _jobDataMap = new();

        internal PollingJobContext(string name)
        {
            SchedulerName = string.Empty;
            Name = name;
            IsSignal = false;
            // The default interval is 1 second; IsSignal and Interval are copied into
            // DataJobClient when Build runs.
            Interval = TimeSpan.FromSeconds(1);
        }

        /// <summary>
        /// 调度器名称
        /// </summary>
        public string SchedulerName { get; set; }

        /// <summary>
        /// 是否为信号任务
        /// </summary>
        public bool IsSignal { get; internal set; }

        /// <summary>
        /// 轮询任务执行间隔
        /// </summary>
        public TimeSpan Interval { get; internal set; }

        /// <summary>
        /// 轮询任务名称
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 添加或更新字段
        /// </summary>
        /// <param name="key">名称</param>
        /// <param name="value">值</param>
        public void AddOrUpdateField(string key, object value)
        {
            _jobDataMap.AddOrUpdate(key, value, (_, _) => value);
        }

        /// <summary>
        /// 移除字段
        /// </summary>
        /// <param name="key">名称</param>
        public void RemoveField(string key)
        {
            _jobDataMap.Remove(key, out _);
        }

        /// <summary>
        /// 获取值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns>泛型结果</returns>
        public T? GetValue<T>(string key)
        {
            if (_jobDataMap.TryGetValue(key, out var value))
            {
                // This is a direct cast, not a conversion, so a stored int read as long throws
                // InvalidCastException. A missing key returns default.
                return (T?)value;
            }

            return default;
        }

        private object? GetValue(string key)
        {
            return _jobDataMap.GetValueOrDefault(key);
        }

        /// <summary>
        /// 获取 String 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public string? GetString(string key)
        {
            if (_jobDataMap.TryGetValue(key, out var value))
            {
                // A direct cast, so a non-string value throws InvalidCastException.
                return (string)value;
            }

            return null;
        }

        /// <summary>
        /// 获取 Boolean 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public bool GetBoolean(string key)
        {
            // A missing key gives null, and the Convert methods then return false or zero. A value
            // that cannot be converted throws.
            return Convert.ToBoolean(GetValue(key));
        }

        /// <summary>
        /// 获取 Int16 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public short GetInt16(string key)
        {
            return Convert.ToInt16(GetValue(key));
        }

        /// <summary>
        /// 获取 Int32 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public int GetInt32(string key)
        {
            return Convert.ToInt32(GetValue(key));
        }

        /// <summary>
        /// 获取 Int64 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public long GetInt64(string key)
        {
            return Convert.ToInt64(GetValue(key));
        }

        /// <summary>
        /// 获取 UInt16 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public ushort GetUInt16(string key)
        {
            return Convert.ToUInt16(GetValue(key));
        }

        /// <summary>
        /// 获取 UInt32 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public uint GetUInt32(string key)
        {
            return Convert.ToUInt32(GetValue(key));
        }

        /// <summary>
        /// 获取 UInt64 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public ulong GetUInt64(string key)
        {
            return Convert.ToUInt64(GetValue(key));
        }

        /// <summary>
        /// 获取 Single 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public float GetSingle(string key)
        {
            return Convert.ToSingle(GetValue(key));
        }

        /// <summary>
        /// 获取 Double 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public double GetDouble(string key)
        {
            return Convert.ToDouble(GetValue(key));
        }

        /// <summary>
        /// 获取 Decimal 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public decimal GetDecimal(string key)
        {
            return Convert.ToDecimal(GetValue(key));
        }

        /// <summary>
        /// 获取 DateTime 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public DateTime GetDateTime(string key)
        {
            // A missing key returns DateTime.MinValue.
            return Convert.ToDateTime(GetValue(key));
        }

        /// <summary>
        /// 获取 TimeSpan 值
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public TimeSpan GetTimeSpan(string key)
        {
            // A missing key gives TimeSpan.Zero, and a value of another type throws
            // InvalidCastException.
            return GetValue<TimeSpan>(key);
        }

        /// <summary>
        /// 获取枚举器
        /// </summary>
        /// <returns></returns>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _jobDataMap.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// 获取字典中包含的元素数
        /// </summary>
        public int Count => _jobDataMap.Count;

        /// <summary>
        /// 确定是否存在指定字典
        /// </summary>
        /// <param name="key">字典名称</param>
        /// <returns></returns>
        public bool ContainsKey(string key)
        {
            return _jobDataMap.ContainsKey(key);
        }

        /// <summary>
        /// 获取与指定的键关联的值
        /// </summary>
        /// <param name="key">要获取的值的键。</param>
        /// <param name="value">获取的值</param>
        /// <returns></returns>
        public bool TryGetValue(string key, [MaybeNullWhen(false)] out object value)
        {
            return _jobDataMap.TryGetValue(key, out value);
        }

        /// <summary>
        /// 字典对象
        /// </summary>
        /// <param name="key">名称</param>
        /// <returns></returns>
        public object this[string key] => _jobDataMap[key];

        /// <summary>
        /// 以只读字典键的形式获取字典中包含的键
        /// </summary>
        public IEnumerable<string> Keys => _jobDataMap.Keys;

        /// <summary>
        /// 字典中包含的值
        /// </summary>
        public IEnumerable<object> Values => _jobDataMap.Values;
    }
}
