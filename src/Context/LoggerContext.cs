using Microsoft.Extensions.Logging;
using S7.DataLink.Core.Exceptions;

namespace S7.DataLink.Core.Context
{
    /// <summary>
    /// 日志上下文
    /// </summary>
    public static class LoggerContext
    {
        /// <summary>
        /// Null until UseLoggerFactory is called. Each call replaces the factory only for loggers
        /// created afterwards.
        /// </summary>
        private static ILoggerFactory _loggerFactory;

        /// <summary>
        /// 使用日志工厂
        /// </summary>
        /// <param name="factory">日志工厂</param>
        public static void UseLoggerFactory(ILoggerFactory factory)
        {
            _loggerFactory = factory;
        }

        /// <summary>
        /// 创建日志
        /// </summary>
        /// <typeparam name="T">日志类型</typeparam>
        /// <returns></returns>
        /// <exception cref="DataLinkException">DataLinkException</exception>
        public static ILogger<T> CreateLogger<T>()
        {
            // Throws when no factory is set, so any type that creates a logger in its constructor
            // needs UseS7DataLink or UseLoggerFactory called first.
            return _loggerFactory?.CreateLogger<T>() ?? throw new DataLinkException("未设置LoggerFactory");
        }

        /// <summary>
        /// 创建日志
        /// </summary>
        /// <param name="category">目录</param>
        /// <returns></returns>
        /// <exception cref="DataLinkException">DataLinkException</exception>
        public static ILogger CreateLogger(string category)
        {
            return _loggerFactory?.CreateLogger(category) ?? throw new DataLinkException("未设置LoggerFactory");
        }
    }
}
