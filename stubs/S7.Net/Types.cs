// Stand-in for the S7.Net package (not served here): the enums and exceptions that the library names.
namespace S7.Net
{
    /// <summary>
    /// PLC CPU 型号
    /// </summary>
    public enum CpuType
    {
        S71200
    }

    /// <summary>
    /// PLC 存储区域
    /// </summary>
    public enum DataType
    {
        DataBlock,
        Counter,
        Input,
        Output,
        Memory,
        Timer
    }

    /// <summary>
    /// PLC 错误码
    /// </summary>
    public enum ErrorCode
    {
        ConnectionError,
        IPAddressNotAvailable
    }

    /// <summary>
    /// PLC 异常
    /// </summary>
    public class PlcException(ErrorCode errorCode, string message, Exception? innerException = null)
        : Exception(message, innerException)
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public ErrorCode ErrorCode { get; } = errorCode;
    }

    /// <summary>
    /// TPKT 报文无效
    /// </summary>
    public class TPKTInvalidException : Exception;

    /// <summary>
    /// TPDU 报文无效
    /// </summary>
    public class TPDUInvalidException : Exception;

    /// <summary>
    /// 应答字节数错误
    /// </summary>
    public class WrongNumberOfBytesException(string message) : Exception(message);
}
