/*
 * Decides whether an exception comes from PLC communication, which callers use to tell connection
 * failures apart from ordinary job errors.
 */
using S7.Net;
using System.Net.Sockets;

namespace S7.DataLink.Core.Exceptions
{
    /// <summary>
    /// 异常扩展方法
    /// </summary>
    internal static class ExceptionExtensions
    {
        /// <summary>
        /// 判断异常是否为 PLC 通讯异常
        /// </summary>
        /// <param name="exception">异常</param>
        /// <returns></returns>
        public static bool IsPlcCommunicationException(this Exception exception)
        {
            // Walks the InnerException chain, so a wrapped socket or I/O error still counts. Of an
            // AggregateException, only the first inner exception is reached this way.
            for (var current = exception; current != null; current = current.InnerException)
            {
                // A PlcException matches only with the ConnectionError or IPAddressNotAvailable
                // code, because && binds tighter than ||. Other codes count as ordinary errors.
                var isCommunicationException = current is IOException ||
                                               current is SocketException ||
                                               current is PlcCommunicationException ||
                                               current is TPKTInvalidException ||
                                               current is TPDUInvalidException ||
                                               current is WrongNumberOfBytesException ||
                                               current is PlcException plcException && plcException.ErrorCode is
                                                   ErrorCode.ConnectionError or ErrorCode.IPAddressNotAvailable;

                if (isCommunicationException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
