// Stand-in for the S7.Net package's Plc client (not served here). It talks to stubs/PlcSimulator
// over TCP in a small frame format of its own, not S7comm:
//   request: op (1: read, 2: write), area (DataType), block number (2), start byte (4),
//            bit offset (1, 0xFF for none), byte count (2), then the bytes of a write;
//   reply:   byte count (2), then the bytes of a read.
// Numbers are big-endian, as the PLC stores its values.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace S7.Net
{
    /// <summary>
    /// PLC 客户端
    /// </summary>
    public class Plc
    {
        private const byte ReadOperation = 1;
        private const byte WriteOperation = 2;

        private readonly string _ip;
        private readonly int _port;
        // One request and reply at a time over the connection.
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private TcpClient? _client;

        /// <summary>
        /// 创建 PLC 客户端；机架与插槽在本替身的报文中不使用
        /// </summary>
        public Plc(CpuType cpu, string ip, int port, short rack, short slot)
        {
            _ip = ip;
            _port = port;
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => _client?.Connected == true;

        /// <summary>
        /// 打开连接
        /// </summary>
        public async Task OpenAsync(CancellationToken cancellationToken = default)
        {
            Close();
            var client = new TcpClient();

            try
            {
                await client.ConnectAsync(_ip, _port, cancellationToken);
            }
            catch (Exception ex)
            {
                client.Dispose();

                if (ex is OperationCanceledException)
                {
                    throw;
                }

                throw new PlcException(ErrorCode.ConnectionError, $"无法连接 PLC {_ip}:{_port}", ex);
            }

            _client = client;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            Interlocked.Exchange(ref _client, null)?.Dispose();
        }

        /// <summary>
        /// 写入值；bitAdr 不为 -1 时只改写该位
        /// </summary>
        public Task WriteAsync(DataType dataType, int db, int startByteAdr, object value, int bitAdr = -1, CancellationToken cancellationToken = default)
        {
            var bytes = ToBytes(bitAdr >= 0 ? Convert.ToBoolean(value) : value);
            return RequestAsync(WriteOperation, dataType, db, startByteAdr, bitAdr, bytes, bytes.Length, cancellationToken);
        }

        /// <summary>
        /// 读取字节
        /// </summary>
        public Task<byte[]> ReadBytesAsync(DataType dataType, int db, int startByteAdr, int count, CancellationToken cancellationToken = default)
        {
            return RequestAsync(ReadOperation, dataType, db, startByteAdr, -1, [], count, cancellationToken);
        }

        private static byte[] ToBytes(object value)
        {
            byte[] bytes = value switch
            {
                bool v => [v ? (byte)1 : (byte)0],
                byte v => [v],
                short v => BitConverter.GetBytes(v),
                ushort v => BitConverter.GetBytes(v),
                int v => BitConverter.GetBytes(v),
                uint v => BitConverter.GetBytes(v),
                float v => BitConverter.GetBytes(v),
                double v => BitConverter.GetBytes(v),
                _ => throw new ArgumentException($"不支持的值类型 {value.GetType()}", nameof(value))
            };

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        private async Task<byte[]> RequestAsync(byte operation, DataType dataType, int db, int startByteAdr, int bitAdr, byte[] data, int count, CancellationToken cancellationToken)
        {
            var request = new byte[11 + data.Length];
            request[0] = operation;
            request[1] = (byte)dataType;
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), (ushort)db);
            BinaryPrimitives.WriteInt32BigEndian(request.AsSpan(4), startByteAdr);
            request[8] = (byte)bitAdr;
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(9), (ushort)count);
            data.CopyTo(request, 11);

            await _semaphore.WaitAsync(cancellationToken);

            try
            {
                var stream = _client?.GetStream() ?? throw new PlcException(ErrorCode.ConnectionError, "PLC 未连接");
                await stream.WriteAsync(request, cancellationToken);

                var header = new byte[2];
                await stream.ReadExactlyAsync(header, cancellationToken);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header);
                if (length != count)
                {
                    Close();
                    throw new WrongNumberOfBytesException($"应答字节数 {length}，应为 {count}");
                }

                var reply = new byte[operation == ReadOperation ? length : 0];
                await stream.ReadExactlyAsync(reply, cancellationToken);
                return reply;
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // A dropped or closed connection: the caller opens it again.
                Close();
                throw new PlcException(ErrorCode.ConnectionError, "PLC 连接已断开", ex);
            }
            catch (OperationCanceledException)
            {
                // A reply may still be on its way, so the connection is no longer in step.
                Close();
                throw;
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
