namespace S7.DataLink.Core.Exceptions
{
    /// <summary>
    /// PLC 通讯异常
    /// </summary>
    internal class PlcCommunicationException : DataLinkException
    {
        /// <summary>
        /// 新建 PLC 通讯异常
        /// </summary>
        /// <param name="message">异常消息</param>
        /// <param name="innerException">内部异常</param>
        public PlcCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
