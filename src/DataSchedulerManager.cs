/*
 * Registry of running schedulers keyed by name, shared by all callers under one lock. Adding
 * builds a scheduler from its config, registers it and starts it. Removing unregisters, stops and
 * disposes it. During removal the name stays in a separate set, so the same name cannot be added
 * again until the old scheduler is gone.
 */
using S7.DataLink.Core.Exceptions;
using S7.DataLink.Core.Interfaces;
using S7.DataLink.Core.Interfaces.Internal;
using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core
{
    /// <summary>
    /// 调度器管理类
    /// </summary>
    public class DataSchedulerManager : IDataSchedulerManager
    {
        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, IDataSchedulerClient> _schedulers = [];
        private readonly HashSet<string> _removingSchedulers = [];

        /// <summary>
        /// 通过调度器名称获取调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <returns>调度器对象</returns>
        public IDataScheduler GetScheduler(string name)
        {
            lock (_syncRoot)
            {
                // An unknown name throws KeyNotFoundException from the dictionary; TryGetScheduler
                // is the non-throwing form.
                return _schedulers[name];
            }
        }

        /// <summary>
        /// 尝试通过调度器名称获取调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <param name="scheduler">调度器对象</param>
        /// <returns></returns>
        public bool TryGetScheduler(string name, [NotNullWhen(true)] out IDataScheduler? scheduler)
        {
            lock (_syncRoot)
            {
                if (_schedulers.TryGetValue(name, out var value))
                {
                    scheduler = value;
                    return true;
                }

                scheduler = null;
                return false;
            }
        }

        /// <summary>
        /// 是否存在指定名称调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <returns></returns>
        public bool HasScheduler(string name)
        {
            lock (_syncRoot)
            {
                return _schedulers.ContainsKey(name);
            }
        }

        /// <summary>
        /// 添加调度器
        /// </summary>
        /// <param name="config">调度器配置</param>
        /// <returns></returns>
        /// <exception cref="DataLinkException"></exception>
        public IDataScheduler AddScheduler(DataSchedulerConfig config)
        {
            // Built outside the lock, so a config validation error throws before any state
            // changes.
            var scheduler = config.Build();

            lock (_syncRoot)
            {
                // A name is refused while it is active or still being removed. The scheduler just
                // built is disposed so it does not stay open.
                if (_schedulers.ContainsKey(config.Name) || _removingSchedulers.Contains(config.Name))
                {
                    scheduler.Dispose();
                    throw new DataLinkException($"调度器名称 “{config.Name}” 已存在或正在移除。");
                }

                _schedulers.Add(config.Name, scheduler);

                try
                {
                    // Started while the lock is held, so other callers never see the name
                    // registered before it has either started or been rolled back.
                    scheduler.Start();
                }
                catch
                {
                    _schedulers.Remove(config.Name);
                    scheduler.Dispose();
                    throw;
                }
            }

            return scheduler;
        }

        /// <summary>
        /// 移除指定名称调度器
        /// </summary>
        /// <param name="name">调度器名称</param>
        /// <returns></returns>
        public async Task<bool> RemoveSchedulerAsync(string name)
        {
            IDataSchedulerClient client;

            lock (_syncRoot)
            {
                // An unknown name counts as already removed and reports true.
                if (!_schedulers.Remove(name, out var existingClient))
                {
                    return true;
                }

                client = existingClient;
                _removingSchedulers.Add(name);
            }

            // Stopping is awaited outside the lock; meanwhile the removing set keeps the name
            // reserved.
            try
            {
                return await client.StopAsync();
            }
            finally
            {
                // The nested finally blocks release the name from the removing set even when
                // Dispose throws, so the name can be added again.
                try
                {
                    client.Dispose();
                }
                finally
                {
                    lock (_syncRoot)
                    {
                        _removingSchedulers.Remove(name);
                    }
                }
            }
        }
    }
}
