/*
 * Immutable description of one PLC value: memory area, area number, start byte, optional bit
 * offset and the value itself. It can be built from parts, from a short text address, or from an
 * existing point with a new value. ToString writes it back in the same area-prefix form. A bit
 * offset of -1 marks a point with no bit offset.
 */
using S7.DataLink.Core.Exceptions;
using S7.Net;

namespace S7.DataLink.Core.Models
{
    /// <summary>
    /// 数据点模型
    /// </summary>
    public class DataPointModel
    {
        /// <summary>
        /// 区域
        /// </summary>
        public DataType Area { get; }

        /// <summary>
        /// 区域号
        /// </summary>
        public int AreaNumber { get; }

        /// <summary>
        /// 起始字节
        /// </summary>
        public int StartByte { get; }

        /// <summary>
        /// 位偏移量 - 注意该处使用位偏移，而不使用 S7.Net 中便宜量归档处理的方式
        /// </summary>
        public int BitOffset { get; }

        /// <summary>
        /// 变量值
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// 初始化数据点
        /// </summary>
        /// <param name="area">区域</param>
        /// <param name="areaNumber">区域号</param>
        /// <param name="startByte">起始字节</param>
        /// <param name="value">数据点值</param>
        /// <param name="bitOffset">位偏移量 - 注意该处使用位偏移，而不使用 S7.Net 中便宜量归档处理的方式</param>
        public DataPointModel(DataType area, int areaNumber, int startByte, object value, int bitOffset = -1)
        {
            // Takes the parts as given, without range checks; bitOffset defaults to -1, meaning no
            // bit.
            Area = area;
            AreaNumber = areaNumber;
            StartByte = startByte;
            BitOffset = bitOffset;
            Value = value;
        }

        /// <summary>
        /// 按地址初始化数据点
        /// </summary>
        /// <param name="address">地址格式如：DB1.2 / OT2.4.6</param>
        /// <param name="value">数据点值</param>
        /// <exception cref="DataLinkException">DataLinkException</exception>
        public DataPointModel(string address, object value)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new DataLinkException("地址不能为空");
            }

            // Five characters is the shortest accepted form, such as DB1.2: two prefix letters, an
            // area number, a dot and a start byte.
            if (address.Length < 5 || !address.Contains('.'))
            {
                throw new DataLinkException("地址格式错误");
            }

            var addressSplit = address.Split('.');

            // The first segment needs the two-letter prefix plus at least one more character for
            // the area number.
            if (addressSplit[0].Length < 3)
            {
                throw new DataLinkException("区域格式错误");
            }

            // Example: DB1.2 splits into DB1 and 2, giving DataBlock, area 1, byte 2 and BitOffset
            // -1. OT2.4.6 gives Output, area 2, byte 4, bit 6.
            var areaAddress = addressSplit[0].Substring(0, 2);

            Area = areaAddress switch
            {
                "DB" => DataType.DataBlock,
                "CT" => DataType.Counter,
                "IN" => DataType.Input,
                "OT" => DataType.Output,
                "ME" => DataType.Memory,
                "TM" => DataType.Timer,
                _ => throw new DataLinkException("区域格式错误"),
            };

            if (!int.TryParse(addressSplit[0].Substring(2), out var areaNumber))
            {
                throw new DataLinkException("区域编号格式错误");
            }

            AreaNumber = areaNumber;

            if (!int.TryParse(addressSplit[1], out var startByte))
            {
                throw new DataLinkException("起始字节格式错误");
            }

            StartByte = startByte;

            // Segments after the third are ignored.
            if (addressSplit.Length > 2)
            {
                if (!int.TryParse(addressSplit[2], out var bitOffset))
                {
                    throw new DataLinkException("位偏移量格式错误");
                }

                BitOffset = bitOffset;
            }
            else
            {
                BitOffset = -1;
            }

            Value = value;
        }

        /// <summary>
        /// 按已知数据点初始化
        /// </summary>
        /// <param name="point">数据点</param>
        /// <param name="value">数据点值</param>
        public DataPointModel(DataPointModel point, object value)
        {
            // Copies only the address, so one parsed point can be reused with different values.
            Area = point.Area;
            AreaNumber = point.AreaNumber;
            StartByte = point.StartByte;
            BitOffset = point.BitOffset;
            Value = value;
        }

        /// <summary>
        /// Inverse of the prefix switch in the address constructor; any other DataType value makes
        /// ToString throw.
        /// </summary>
        private string GetAreaName(DataType area)
        {
            return area switch
            {
                DataType.DataBlock => "DB",
                DataType.Counter => "CT",
                DataType.Input => "IN",
                DataType.Output => "OT",
                DataType.Memory => "ME",
                DataType.Timer => "TM",
                _ => throw new DataLinkException("区域格式错误"),
            };
        }

        /// <summary>
        /// 将数据点转换为字符串
        /// </summary>
        /// <returns>转换后的字符串</returns>
        public override string ToString()
        {
            // A missing bit offset is written as 0, so DB1.2 with value 5 prints DB1.2.0:[5].
            var bitOffset = BitOffset < 0 ? 0 : BitOffset;

            return $"{GetAreaName(Area)}{AreaNumber}.{StartByte}.{bitOffset}:[{Value}]";
        }
    }
}
