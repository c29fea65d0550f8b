#if NET
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CodeUP.Commom;
using Xunit;

namespace CodeUP.Tests
{
    /// <summary>
    /// Plays the serial device: socat links a fresh pair of pseudo-terminals, the library opens one
    /// end as a caller does, and the test reads and answers on the other.
    /// </summary>
    sealed class Device : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("codeup").FullName;
        readonly Process socat;
        readonly SerialPort end;
        public readonly PortCommuincation port = new PortCommuincation();

        public Device(Model_Clase model)
        {
            string portName = Path.Combine(dir, "port"), deviceName = Path.Combine(dir, "device");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={portName} pty,raw,echo=0,link={deviceName}");
            for (int i = 0; i < 50 && !(File.Exists(portName) && File.Exists(deviceName)); i++)
            {
                Thread.Sleep(100);
            }
            end = new SerialPort(deviceName) { ReadTimeout = 5000 };
            end.Open();
            port.ComName = portName;
            port.NewSerialPort();
            port.openPort(model);
        }

        public byte[] Read(int count)
        {
            byte[] buf = new byte[count];
            for (int n = 0; n < count; )
            {
                n += end.Read(buf, n, count - n);
            }
            return buf;
        }

        /// <summary>
        /// Reads the command, then writes the reply, after the echoed command in echo mode.
        /// </summary>
        public void Answer(byte[] command, bool echo, params byte[] reply)
        {
            Assert.Equal(command, Read(command.Length));
            byte[] answer = echo ? command.Concat(reply).ToArray() : reply;
            end.Write(answer, 0, answer.Length);
        }

        public void Dispose()
        {
            port.closePort();
            end.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    public class SerialTests
    {
        static readonly Model_Clase direct = new Model_Clase();
        static readonly Model_Clase echo = new Model_Clase { linesingle = 1 };

        static void Returns(Task call)
        {
            Assert.True(call.Wait(5000), "the call did not return within 5 s");
        }

        static void TimesOut(Task call)
        {
            var e = Assert.Throws<AggregateException>(() => call.Wait(5000));
            Assert.IsType<TimeoutException>(e.InnerException);
        }

        [Fact]
        public void OpenPort_AppliesTheModel_ClosePortCloses()
        {
            var device = new Device(new Model_Clase { raudrate = 19200, parity = Parity.Even, stopbits = StopBits.Two, databits = 7 });
            SerialPort sp = device.port.Sp;
            Assert.True(sp.IsOpen);
            Assert.Equal(19200, sp.BaudRate);
            Assert.Equal(Parity.Even, sp.Parity);
            Assert.Equal(StopBits.Two, sp.StopBits);
            Assert.Equal(7, sp.DataBits);
            device.Dispose();
            Assert.False(sp.IsOpen);
        }

        [Fact]
        public void Sendbyte_WritesTheCommand()
        {
            using (var device = new Device(direct))
            {
                device.port.sendbyte(new byte[] { 0x01, 0x02, 0x03 });
                Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, device.Read(3));
                device.port.sendbyte(0x7F);
                Assert.Equal(new byte[] { 0x7F }, device.Read(1));
            }
        }

        [Fact]
        public void SendReceiveByte_Direct_ReturnsOnceTheWholeReplyMatches_ElseTimesOut()
        {
            using (var device = new Device(direct))
            {
                var call = Task.Run(() => device.port.sendReceiveByte(new byte[] { 0xA0, 0xA1 }, new byte[] { 0x55, 0xAA }, 1000));
                device.Answer(new byte[] { 0xA0, 0xA1 }, false, 0x55);
                Assert.False(call.Wait(300), "returned before the whole reply came");
                device.Answer(new byte[0], false, 0xAA);
                Returns(call);
                call = Task.Run(() => device.port.sendReceiveByte(new byte[] { 0xA0, 0xA1 }, new byte[] { 0x55, 0xAA }, 300));
                device.Answer(new byte[] { 0xA0, 0xA1 }, false, 0x55, 0xAB);
                TimesOut(call);
            }
        }

        [Fact]
        public void SendReceiveByte_Echo_ChecksTheReplyAfterTheEchoedCommand()
        {
            using (var device = new Device(echo))
            {
                var port = device.port;
                var call = Task.Run(() => port.sendReceiveByte(new byte[] { 0x10, 0x11 }, new byte[] { 0x20, 0x21 }, 1000));
                device.Answer(new byte[] { 0x10, 0x11 }, true, 0x20, 0x21);
                Returns(call);
                call = Task.Run(() => port.sendReceiveByte(0x12, new byte[] { 0x22, 0x23 }, 1000));
                device.Answer(new byte[] { 0x12 }, true, 0x22, 0x23);
                Returns(call);
                call = Task.Run(() => port.sendReceiveByte(new byte[] { 0x13, 0x14 }, 0x24, 1000));
                device.Answer(new byte[] { 0x13, 0x14 }, true, 0x24);
                Returns(call);
                call = Task.Run(() => port.sendReceiveByteChangeRaudrate(new byte[] { 0x15, 0x16 }, 0x25, 1000));
                device.Answer(new byte[] { 0x15, 0x16 }, true, 0x25);
                Returns(call);
                call = Task.Run(() => port.sendReceiveByte(0x17, 0x26, 1000));
                device.Answer(new byte[] { 0x17 }, true, 0x26);
                Returns(call);
            }
        }

        [Fact]
        public void ReciveMsg_Direct_ReturnsTheReply_ElseTimesOut()
        {
            using (var device = new Device(direct))
            {
                var call = Task.Run(() => device.port.ReciveMsg(new byte[] { 0x01, 0x02, 0x03 }, 4, 1000));
                device.Answer(new byte[] { 0x01, 0x02, 0x03 }, false, 0x09, 0x08, 0x07, 0x06);
                Returns(call);
                Assert.Equal(new byte[] { 0x09, 0x08, 0x07, 0x06 }, call.Result);
                call = Task.Run(() => device.port.ReciveMsg(new byte[] { 0x04 }, 2, 300));
                device.Answer(new byte[] { 0x04 }, false, 0x05);
                TimesOut(call);
            }
        }

        [Fact]
        public void ReciveMsg_Echo_ReturnsTheReplyWithoutTheEchoedCommand()
        {
            using (var device = new Device(echo))
            {
                var call = Task.Run(() => device.port.ReciveMsg(new byte[] { 0x01, 0x02, 0x03 }, 2, 1000));
                device.Answer(new byte[] { 0x01, 0x02, 0x03 }, true, 0x31, 0x32);
                Returns(call);
                Assert.Equal(new byte[] { 0x31, 0x32 }, call.Result);
                call = Task.Run(() => device.port.ReciveMsg(0x05, 2));
                device.Answer(new byte[] { 0x05 }, true, 0x33, 0x34);
                Returns(call);
                Assert.Equal(new byte[] { 0x33, 0x34 }, call.Result);
            }
        }
    }
}
#endif
