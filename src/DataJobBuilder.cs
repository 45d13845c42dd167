/*
 * Fluent builder that collects a job's name, interval, signal flag and field data into one
 * PollingJobContext and wraps it in a DataJobClient. Each With or Use call changes that context
 * and returns the same builder. Build does not copy the context, so calls made after Build still
 * change the field data a built job sees. They do not change its interval or signal flag.
 */
using S7.DataLink.Core.Client;
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Interfaces;

namespace S7.DataLink.Core
{
    /// <summary>
    /// 轮询任务构造器
    /// </summary>
    public class DataJobBuilder
    {
        private readonly PollingJobContext _context;
        private readonly Type _jobType;

        private DataJobBuilder(string name, Type jobType)
        {
            _context = new PollingJobContext(name);

            _jobType = jobType;
        }

        /// <summary>
        /// 创建任务
        /// </summary>
        /// <typeparam name="T">任务类型</typeparam>
        /// <param name="name">任务名称</param>
        /// <returns>任务构造器</returns>
        public static DataJobBuilder Create<T>(string name) where T : IPollingJob
        {
            return new DataJobBuilder(name, typeof(T));
        }

        /// <summary>
        /// 设置任务执行间隔
        /// </summary>
        /// <param name="interval">执行间隔（单位：毫秒）</param>
        /// <returns></returns>
        public DataJobBuilder WithInterval(int interval)
        {
            // Intervals below 100 ms are raised to 100 ms: WithInterval(50) gives 100 ms,
            // WithInterval(250) gives 250 ms. Without any call, the context keeps its one-second
            // default.
            if (interval < 100)
            {
                interval = 100;
            }

            _context.Interval = TimeSpan.FromMilliseconds(interval);

            return this;
        }

        /// <summary>
        /// 设置任务执行间隔
        /// </summary>
        /// <param name="interval">执行间隔</param>
        /// <returns></returns>
        public DataJobBuilder WithInterval(TimeSpan interval)
        {
            // Same 100 ms floor as the millisecond overload; exactly 100 ms also enters this
            // branch, with the same result.
            if (interval.TotalMilliseconds <= 100)
            {
                interval = TimeSpan.FromMilliseconds(100);
            }

            _context.Interval = interval;

            return this;
        }

        /// <summary>
        /// 设置任务为信号任务
        /// </summary>
        /// <returns></returns>
        public DataJobBuilder IsSignal()
        {
            _context.IsSignal = true;

            return this;
        }

        /// <summary>
        /// 设置任务轮询数据
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        /// <returns></returns>
        public DataJobBuilder UseData(string key, object value)
        {
            _context.AddOrUpdateField(key, value);

            return this;
        }

        /// <summary>
        /// 设置任务轮询数据
        /// </summary>
        /// <param name="values">数据集合</param>
        /// <returns></returns>
        public DataJobBuilder UseData(Dictionary<string, object> values)
        {
            foreach (var (key, value) in values)
            {
                _context.AddOrUpdateField(key, value);
            }

            return this;
        }

        /// <summary>
        /// 设置任务轮询数据
        /// </summary>
        /// <param name="obj">对象</param>
        /// <returns></returns>
        public DataJobBuilder UseData<T>(T obj) where T : class
        {
            // Reads the public properties of the compile-time type T, not of the object's runtime
            // type, so properties that only a derived type declares are skipped. A null value is
            // stored as an empty string.
            var properties = typeof(T).GetProperties();

            foreach (var property in properties)
            {
                _context.AddOrUpdateField(property.Name, property.GetValue(obj) ?? "");
            }

            return this;
        }

        /// <summary>
        /// 构建任务
        /// </summary>
        /// <returns>任务对象</returns>
        public IDataJob Build()
        {
            // Each call resolves a job instance, and every client built here shares this builder's
            // context.
            return new DataJobClient(_context, _jobType);
        }
    }
}
