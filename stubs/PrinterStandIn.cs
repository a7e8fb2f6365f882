// Stand-in for the printer (not its firmware): a TCP listener on 127.0.0.1 that writes the bytes
// of every connection to a file of its own (received1.prn, received2.prn, ...) in a folder and
// prints the count. It lets StartClient* send somewhere on a machine without a printer.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PrinterStub
{
    public class PrinterStandIn : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string folder;
        private int count;

        /// <summary>The file of each connection, once the sender has closed it.</summary>
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <param name="port">0 for any free port</param>
        public PrinterStandIn(string folder, int port = 0)
        {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        string file = Path.Combine(folder, "received" + (++count) + ".prn");
                        using (var output = File.Create(file))
                            client.GetStream().CopyTo(output);
                        Console.WriteLine("printer stand-in: " + new FileInfo(file).Length + " bytes -> " + file);
                        Received.Add(file);
                    }
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (InvalidOperationException)
            {
                // Stopped between two connections (ObjectDisposedException is one too).
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
