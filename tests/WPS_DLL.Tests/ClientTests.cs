/*
 * Sends the same 200000-byte block through each WpsDll client path to a PrinterStandIn listener on
 * loopback and compares the bytes that arrive, checks that a send to a port with no listener
 * returns within ten seconds, and pins the byte-order, byte-search and EffectInfo helpers to
 * worked values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PrinterStub;
using Xunit;

namespace WPS_DLL.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Byte i is i*7 kept to its low 8 bits (i = 37 gives 259, stored as 3), so both the
        /// content and the length of what arrives are checked.
        /// </summary>
        private static readonly byte[] Data = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();

        private static byte[] Received(PrinterStandIn printer)
        {
            string file;
            // The listener adds a file only after the sender has closed its connection, so each
            // call also checks that the send ended the connection; TryTake fails the test after 10
            // s instead of blocking.
            Assert.True(printer.Received.TryTake(out file, 10000));
            return File.ReadAllBytes(file);
        }

        [Fact]
        public void EverySendReachesThePrinterWhole()
        {
            using (var printer = new PrinterStandIn(Path.GetTempPath()))
            {
                new WpsDll().StartClient("127.0.0.1", printer.Port, Data);
                Assert.Equal(Data, Received(printer));

                string file = Path.GetTempFileName();
                File.WriteAllBytes(file, Data);
                new WpsDll().StartClientToSendFile("127.0.0.1", printer.Port, file);
                Assert.Equal(Data, Received(printer));

                BinaryWriter writer = WpsDll.StartClientForPartialDataSend("127.0.0.1", printer.Port);
                // Two writes split at byte 1000 must arrive as one unbroken stream, and only
                // EndClientForPartialData ends the connection here.
                writer.Write(Data, 0, 1000);
                writer.Write(Data, 1000, Data.Length - 1000);
                WpsDll.EndClientForPartialData(writer);
                Assert.Equal(Data, Received(printer));

                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Connect(IPAddress.Loopback, printer.Port);
                    new WpsDll().SendClientForPartialData(socket, Data);
                    // The test owns this socket, so it ends the connection itself;
                    // SendClientForPartialData only has to write the data.
                    socket.Shutdown(SocketShutdown.Both);
                }
                Assert.Equal(Data, Received(printer));
            }
        }

        [Fact]
        public async Task SendsToNoListenerReturnWithoutWaiting()
        {
            // A free port is taken from the system and released at once, so a connection to it is
            // refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Null(WpsDll.StartClientForPartialDataSend("127.0.0.1", port));
            var send = Task.Run(() => new WpsDll().StartClient("127.0.0.1", port, Data));
            // WhenAny returns whichever task ends first, so the send must finish within the 10 s
            // delay for the two to be the same task.
            Assert.Same(send, await Task.WhenAny(send, Task.Delay(10000)));
        }

        [Fact]
        public void ByteHelpersGiveTheValuesTheirCommentsGive()
        {
            Assert.Equal((ushort)0x3412, MyBitConverter.Reverse((ushort)0x1234));
            // 0x00FF reversed is 0xFF00, which as a signed short is -256.
            Assert.Equal((short)-256, MyBitConverter.Reverse((short)0x00FF));
            Assert.Equal(0x44332211u, MyBitConverter.Reverse(0x11223344u));
            Assert.Equal(0x0807060504030201ul, MyBitConverter.Reverse(0x0102030405060708ul));
            Assert.Equal(-1234567890123L, MyBitConverter.Reverse(MyBitConverter.Reverse(-1234567890123L)));
            Assert.Equal('\u3412', MyBitConverter.Reverse('\u1234'));

            byte[] bytes = { 0xFF, 1, 2, 3, 4, 5, 6, 7, 8 };
            // Offset 1 skips the leading 0xFF, and bytes 1 to 8 are read most significant first.
            Assert.Equal(0x0102030405060708ul, MyBitConverter.GetBigEndianUInt64(bytes, 1));
            Assert.Equal(0x0102030405060708ul, MyBitConverter.GetBigEndianUInt64_2(bytes, 1));
            var dest = new byte[10];
            MyBitConverter.SetBigEndianUInt64ToByteArray(0x0102030405060708ul, dest, 2);
            Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 }, dest);

            byte[] text = Encoding.ASCII.GetBytes("*PQ1;*FF0;*FF0;");
            byte[] ff = Encoding.ASCII.GetBytes("*FF0;");
            // The first "*FF0;" starts after the five bytes of "*PQ1;"; from 6 the next one is at
            // 10, and from 11 only four bytes remain for the five-byte pattern, so the result is
            // -1.
            Assert.Equal(5, WpsDll.ByteSearch(text, ff));
            Assert.Equal(10, WpsDll.ByteSearch(text, ff, 6));
            Assert.Equal(10, WpsDll.ByteSearch2(text, ff, 6));
            Assert.Equal(-1, WpsDll.ByteSearch(text, Encoding.ASCII.GetBytes("*SD")));
            Assert.Equal(-1, WpsDll.ByteSearch2(text, ff, 11));

            Assert.Equal("HALF,3,-2", new EffectInfo("HALF,3,-2").ToString());
            // EffectInfo needs three comma fields; with only two it throws.
            Assert.Throws<IndexOutOfRangeException>(() => new EffectInfo("HALF,3"));
        }
    }
}
