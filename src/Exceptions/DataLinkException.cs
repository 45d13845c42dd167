namespace S7.DataLink.Core.Exceptions
{
    /// <summary>
    /// 数据传输core异常
    /// </summary>
    public class DataLinkException : Exception
    {
        /// <summary>
        /// 新建数据传输异常
        /// </summary>
        /// <param name="message">异常消息</param>
        public DataLinkException(string message) : base(message)
        {
        }

        /// <summary>
        /// 新建数据传输异常
        /// </summary>
        /// <param name="message">异常消息</param>
        /// <param name="innerException">内部异常</param>
        public DataLinkException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// 新建数据传输异常
        /// </summary>
        public DataLinkException()
        {
        }
    }
}
