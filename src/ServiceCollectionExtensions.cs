/*
 * Connects the library to ASP.NET Core. AddS7DataLink registers the scheduler manager as a
 * singleton, and UseS7DataLink keeps the application's root service provider and sets the logger
 * factory. UseS7DataLink has to run before jobs are added to a scheduler, because triggers create
 * their loggers through LoggerContext, which throws while no factory is set.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Exceptions;
using S7.DataLink.Core.Interfaces;
using System.Diagnostics.CodeAnalysis;

namespace S7.DataLink.Core
{
    /// <summary>
    /// S7 数据传输核心服务集合扩展
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// service provider
        /// </summary>
        private static IServiceProvider _serviceProvider;

        /// <summary>
        /// 添加S7数据传输核心服务
        /// </summary>
        /// <param name="service">服务集合</param>
        /// <returns></returns>
        public static IServiceCollection AddS7DataLink(this IServiceCollection service)
        {
            service.AddSingleton<IDataSchedulerManager, DataSchedulerManager>();

            return service;
        }

        /// <summary>
        /// 使用S7数据传输核心服务
        /// </summary>
        /// <param name="app">应用程序</param>
        /// <returns></returns>
        public static IApplicationBuilder UseS7DataLink(this IApplicationBuilder app)
        {
            _serviceProvider = app.ApplicationServices;
            var loggerFactory = _serviceProvider.GetService<ILoggerFactory>();
            // Falls back to a console-only factory when none is registered.
            LoggerContext.UseLoggerFactory(loggerFactory ?? LoggerFactory.Create(builder =>
            {
                builder.AddConsole();
            }));
            return app;
        }

        /// <summary>
        /// 获取轮询任务服务
        /// </summary>
        /// <param name="jobType">轮询任务类型</param>
        internal static IPollingJob GetPollingJobService(Type jobType)
        {
            // Before UseS7DataLink runs, or for a type not registered in the container, the job is
            // created with Activator.CreateInstance, which needs a public parameterless
            // constructor.
            if (_serviceProvider is null)
            {
                return (IPollingJob?)Activator.CreateInstance(jobType) ?? throw new DataLinkException("创建调度任务实例失败！");
            }

            var obj = _serviceProvider.GetService(jobType);
            if (obj is null)
            {
                return (IPollingJob?)Activator.CreateInstance(jobType) ?? throw new DataLinkException("创建调度任务实例失败！");
            }

            // A registered service that does not implement IPollingJob fails this cast.
            return (IPollingJob)obj;
        }
    }
}
