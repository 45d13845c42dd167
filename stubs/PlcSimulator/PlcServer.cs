// Stand-in for the Siemens S7 PLC, a device: serves the reads and writes of stubs/S7.Net (frame
// format at the top of stubs/S7.Net/Plc.cs) from a byte area per (area, block number), zero at
// first and growing as needed, and prints each write.
using S7.Net;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace PlcSimulator
{
    /// <summary>
    /// PLC 模拟服务
    /// </summary>
    public sealed class PlcServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = [];
        private readonly Dictionary<(DataType Area, int Number), byte[]> _areas = [];

        /// <summary>
        /// 在 127.0.0.1 的指定端口启动（0 为任一空闲端口）
        /// </summary>
        public PlcServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync();
        }

        /// <summary>
        /// 监听端口
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// 停止监听并断开所有连接
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();

            lock (_clients)
            {
                _clients.ForEach(x => x.Dispose());
            }
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();

                    lock (_clients)
                    {
                        _clients.Add(client);
                    }

                    _ = ServeAsync(client);
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[11];

                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var area = (DataType)header[1];
                    var number = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                    var start = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4));
                    var bit = (sbyte)header[8];
                    var count = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(9));
                    var data = new byte[count];
                    var isRead = header[0] == 1;

                    if (isRead)
                    {
                        Read(area, number, start, data);
                    }
                    else
                    {
                        await stream.ReadExactlyAsync(data);
                        Write(area, number, start, bit, data);
                    }

                    // Every request gets a success reply carrying its own count; a real S7 PLC
                    // answers a failed access with an error code, which this stub never sends.
                    var reply = new byte[2 + (isRead ? count : 0)];
                    BinaryPrimitives.WriteUInt16BigEndian(reply, count);
                    if (isRead)
                    {
                        data.CopyTo(reply, 2);
                    }

                    await stream.WriteAsync(reply);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // The client closed the connection, or the server was stopped.
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }

                client.Dispose();
            }
        }

        /// <summary>
        /// Any area and block number is accepted, and the area grows to fit the access, unlike a
        /// real S7 PLC, whose data blocks have a fixed configured size and reject access past their
        /// end.
        /// </summary>
        private byte[] GetArea(DataType area, int number, int length)
        {
            _areas.TryGetValue((area, number), out var bytes);

            if (bytes is null || bytes.Length < length)
            {
                Array.Resize(ref bytes, length);
                _areas[(area, number)] = bytes;
            }

            return bytes;
        }

        private void Read(DataType area, int number, int start, byte[] data)
        {
            lock (_areas)
            {
                GetArea(area, number, start + data.Length).AsSpan(start, data.Length).CopyTo(data);
            }
        }

        private void Write(DataType area, int number, int start, int bit, byte[] data)
        {
            lock (_areas)
            {
                if (bit < 0)
                {
                    data.CopyTo(GetArea(area, number, start + data.Length), start);
                }
                else
                {
                    // Only the addressed bit changes; the rest of the byte stays.
                    var index = start + bit / 8;
                    var bytes = GetArea(area, number, index + 1);
                    var mask = (byte)(1 << bit % 8);
                    bytes[index] = (byte)(data[0] != 0 ? bytes[index] | mask : bytes[index] & ~mask);
                }
            }

            Console.WriteLine($"写入 {area} {number} 起始字节 {start}{(bit < 0 ? "" : $" 位 {bit}")}: {Convert.ToHexString(data)}");
        }
    }
}
