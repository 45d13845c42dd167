/*
 * Unit tests of PollingJobContext's typed getters, DataPointModel's address parsing and printing,
 * LoggerContext's factory check, trigger sharing in DataSchedulerContext and
 * IsPlcCommunicationException. LoggerContext is static, so the scheduler test sets its factory
 * itself rather than rely on test order.
 */
using Microsoft.Extensions.Logging.Abstractions;
using S7.DataLink.Core.Context;
using S7.DataLink.Core.Exceptions;
using S7.DataLink.Core.Interfaces.Internal;
using S7.DataLink.Core.Models;
using S7.Net;
using System.Net.Sockets;

namespace S7.DataLink.Core.Tests
{
    public class ModelTests
    {
        [Fact]
        public void PollingJobContext_TypedGettersConvertOrThrow()
        {
            var context = new PollingJobContext("job");
            context.AddOrUpdateField("number", "12");
            context.AddOrUpdateField("int", 7);
            context.AddOrUpdateField("span", TimeSpan.FromSeconds(2));
            context.AddOrUpdateField("text", "abc");

            // GetInt32 converts the string "12" and GetInt64 widens the int 7, while GetValue<T>
            // succeeds only for the stored type, as the later long case shows.
            Assert.Equal(12, context.GetInt32("number"));
            Assert.Equal(7L, context.GetInt64("int"));
            Assert.Equal(7, context.GetValue<int>("int"));
            Assert.Equal(TimeSpan.FromSeconds(2), context.GetTimeSpan("span"));

            // A missing key yields the type's default instead of throwing.
            Assert.Equal(0, context.GetInt32("missing"));
            Assert.Null(context.GetString("missing"));
            Assert.False(context.GetBoolean("missing"));
            Assert.Equal(TimeSpan.Zero, context.GetTimeSpan("missing"));

            // A present value of the wrong kind throws: an int is not read as a string or
            // TimeSpan, and "abc" is not a number.
            Assert.Throws<InvalidCastException>(() => context.GetString("int"));
            Assert.Throws<InvalidCastException>(() => context.GetValue<long>("int"));
            Assert.Throws<InvalidCastException>(() => context.GetTimeSpan("int"));
            Assert.Throws<FormatException>(() => context.GetInt32("text"));
        }

        [Fact]
        public void DataPointModel_ParsesAddressesAndPrintsThePoint()
        {
            // An address gives area with block number, then start byte; without a third part the
            // bit offset is -1, yet ToString prints it as .0.
            var point = new DataPointModel("DB1.2", 5);
            Assert.Equal((DataType.DataBlock, 1, 2, -1), (point.Area, point.AreaNumber, point.StartByte, point.BitOffset));
            Assert.Equal("DB1.2.0:[5]", point.ToString());

            // A third part is the bit offset: output area 2, byte 4, bit 6.
            var bit = new DataPointModel("OT2.4.6", true);
            Assert.Equal((DataType.Output, 2, 4, 6), (bit.Area, bit.AreaNumber, bit.StartByte, bit.BitOffset));
            Assert.Equal("OT2.4.6:[True]", bit.ToString());

            var areas = new[] { "DB", "CT", "IN", "OT", "ME", "TM" }.Select(x => new DataPointModel($"{x}1.0", 0).Area);
            Assert.Equal([DataType.DataBlock, DataType.Counter, DataType.Input, DataType.Output, DataType.Memory, DataType.Timer], areas);
        }

        [Theory]
        [InlineData("", "地址不能为空")]
        [InlineData("DB1", "地址格式错误")]
        [InlineData("DB.12", "区域格式错误")]
        [InlineData("XX1.2", "区域格式错误")]
        [InlineData("DBx.2", "区域编号格式错误")]
        [InlineData("DB1.x", "起始字节格式错误")]
        [InlineData("DB1.2.x", "位偏移量格式错误")]
        public void DataPointModel_RefusesBadAddresses(string address, string message)
        {
            // Each malformed address fails with the DataLinkException message for the part that is
            // wrong: no dot, a bad area prefix, or a non-numeric block, byte or bit.
            Assert.Equal(message, Assert.Throws<DataLinkException>(() => new DataPointModel(address, 0)).Message);
        }

        [Fact]
        public void LoggerContext_CreatesLoggersOnlyAfterAFactoryIsSet()
        {
            // A null factory makes both CreateLogger overloads throw; a factory is set again
            // afterwards so later tests can still create loggers.
            LoggerContext.UseLoggerFactory(null!);
            Assert.Throws<DataLinkException>(() => LoggerContext.CreateLogger<ModelTests>());
            Assert.Throws<DataLinkException>(() => LoggerContext.CreateLogger("category"));

            LoggerContext.UseLoggerFactory(NullLoggerFactory.Instance);
            Assert.NotNull(LoggerContext.CreateLogger<ModelTests>());
            Assert.NotNull(LoggerContext.CreateLogger("category"));
        }

        [Fact]
        public void SchedulerContext_SharesATriggerOnlyBetweenIntervalJobsOfEqualInterval()
        {
            LoggerContext.UseLoggerFactory(NullLoggerFactory.Instance);
            var context = new DataSchedulerContext(new DataSchedulerConfig("context", "plc"));

            context.AddDataJob((IDataJobClient)DataJobBuilder.Create<RecordingJob>("signal").IsSignal().Build());
            context.AddDataJob((IDataJobClient)DataJobBuilder.Create<RecordingJob>("first").Build());
            context.AddDataJob((IDataJobClient)DataJobBuilder.Create<RecordingJob>("second").Build());
            context.AddDataJob((IDataJobClient)DataJobBuilder.Create<RecordingJob>("other").WithInterval(500).Build());

            // There are three triggers: the signal job's, one shared by first and second, which
            // both keep the builder's default interval, and one for other at 500.
            Assert.Equal(3, context.TriggerCount);
            // Removing the only job on a trigger removes the trigger as well.
            context.RemoveDataJob("other");
            Assert.Equal(2, context.TriggerCount);
        }

        [Fact]
        public void IsPlcCommunicationException_WalksTheInnerExceptions()
        {
            // A SocketException wrapped in another exception counts, as does a PlcException; an
            // unrelated inner exception does not.
            Assert.True(new InvalidOperationException("外层", new SocketException()).IsPlcCommunicationException());
            Assert.True(new PlcException(ErrorCode.ConnectionError, "断开").IsPlcCommunicationException());
            Assert.False(new InvalidOperationException("外层", new ArgumentException()).IsPlcCommunicationException());
        }
    }
}
