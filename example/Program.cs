using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using PrinterStub;
using WPS_DLL;

namespace Example
{
    /// <summary>
    /// A print host in brief: converts a raster job and a nozzle-check pattern, then sends the
    /// conversion to the printer (the stand-in from stubs/ when the address is 127.0.0.1).
    /// Arguments, all optional: settingsFolder model jobFile printerAnswer printerAddress port options
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The log text arrives as a pointer to a UTF-16 string, which PtrToStringUni reads.
        /// </summary>
        private static readonly WpsDll.WriteLog writeLog = (level, text) => Console.WriteLine("log " + level + ": " + Marshal.PtrToStringUni(text));
        private static readonly WpsDll.StatusReportCallBack status = (kind, value) => Console.WriteLine("status " + kind + ": " + value);

        public static int Main(string[] args)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder at a time; TrimEnd drops a trailing separator so that
            // GetDirectoryName yields the parent. If no ancestor holds "settings", root becomes
            // null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "settings")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string settings = Arg(args, 0, Path.Combine(root, "settings"));
            string model = Arg(args, 1, "SAMPLE");
            byte[] job = File.ReadAllBytes(Arg(args, 2, Path.Combine(root, "example", "SAMPLE.job")));
            string answer = Arg(args, 3, "\x07PtMngCom*CM8;*HS8,600;@PG4096;");
            string printer = Arg(args, 4, "127.0.0.1");
            // A port that is not a number makes int.Parse throw before any work is done.
            int port = int.Parse(Arg(args, 5, "9100"));
            string options = Arg(args, 6, "");
            const string deviceDefaults = "@CL-4;";

            // The library reads only <model>.ZIP, so the settings are zipped into a work folder.
            string work = Path.Combine(root, "example", "out");
            Directory.CreateDirectory(work);
            string zip = Path.Combine(work, model + ".ZIP");
            // CreateFromDirectory throws if the zip already exists, so an earlier run's zip is
            // removed first; deleting a missing file does nothing.
            File.Delete(zip);
            ZipFile.CreateFromDirectory(settings, zip);

            Console.WriteLine("WpsInitialSettings: " + WpsDll.WpsInitialSettings(Ansi(work), writeLog, status));

            IntPtr header = Marshal.AllocHGlobal(256);
            // Copies at most 256 bytes, so a shorter job fills only its own length of the buffer.
            Marshal.Copy(job, 0, header, Math.Min(job.Length, 256));
            IntPtr pm = WpsDll.WpsJobSettings(Ansi(model), header, Ansi(deviceDefaults), deviceDefaults.Length);
            Console.WriteLine("WpsJobSettings: " + Show(pm));
            // A failed job setup ends the run with exit code 1 before any conversion.
            if (pm == IntPtr.Zero)
                return 1;
            if (options != "")
                Console.WriteLine("WpsOptionSettings: " + WpsDll.WpsOptionSettings(Ansi(options)));

            string output = Path.Combine(work, "conversion.prn");
            using (var inPipe = new NamedPipeServerStream("wps_example_in", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // WaitForConnection blocks until the library opens the input pipe, so the writer
                // runs on its own task while this thread makes the conversion call.
                var writer = Task.Run(() =>
                {
                    inPipe.WaitForConnection();
                    inPipe.Write(job, 0, job.Length);
                    inPipe.Flush();
                });
                // Both pipe paths go to the conversion as UTF-16 strings; ReadPipe supplies the
                // output pipe's full path as name.
                int result = ReadPipe("wps_example_out", output, name => WpsDll.WpsConversionStart(Ansi(answer), answer.Length,
                    Marshal.StringToHGlobalUni(@"\\.\pipe\wps_example_in"), Marshal.StringToHGlobalUni(name)));
                // The file length is final here because ReadPipe has waited for its copy to
                // finish.
                Console.WriteLine("WpsConversionStart: " + result + ", " + new FileInfo(output).Length + " bytes -> " + output);
            }

            // The job's PM commands up to *FF0; are the base of the nozzle check's.
            string basePm = Encoding.ASCII.GetString(job, 0, WpsDll.ByteSearch(job, Encoding.ASCII.GetBytes("*FF0;")) + 5);
            pm = WpsDll.WpsNozzleCheckSetting(Ansi(model), Ansi(basePm), Ansi(deviceDefaults), deviceDefaults.Length);
            Console.WriteLine("WpsNozzleCheckSetting: " + Show(pm));
            string nozzleCheck = Path.Combine(work, "nozzlecheck.prn");
            int check = ReadPipe("wps_example_check", nozzleCheck, name => WpsDll.WpsOutNozzleCheckPattern(Ansi(answer), answer.Length, Ansi(name)));
            Console.WriteLine("WpsOutNozzleCheckPattern: " + check + ", " + new FileInfo(nozzleCheck).Length + " bytes -> " + nozzleCheck);

            // The receiver is created before the send so that it is already listening on the port.
            PrinterStandIn standIn = printer == "127.0.0.1" ? new PrinterStandIn(work, port) : null;
            new WpsDll().StartClientToSendFile(printer, port, output);
            if (standIn != null)
            {
                // Take blocks until the receiver hands over the path of the file it stored.
                string received = standIn.Received.Take();
                Console.WriteLine("received file equals the conversion: " + File.ReadAllBytes(received).SequenceEqual(File.ReadAllBytes(output)));
                standIn.Dispose();
            }

            Console.WriteLine("WpsFinish: " + WpsDll.WpsFinish());
            return 0;
        }

        private static string Arg(string[] args, int index, string fallback)
        {
            // An empty argument also takes the fallback, so "" skips a position while still
            // allowing later ones, e.g. "" "" job.bin.
            return args.Length > index && args[index] != "" ? args[index] : fallback;
        }

        /// <summary>A string for Marshal.PtrToStringAuto, which reads ANSI under Mono on Linux.</summary>
        private static IntPtr Ansi(string text)
        {
            return Marshal.StringToHGlobalAuto(text);
        }

        private static string Show(IntPtr result)
        {
            // BEL is shown as the text \x07 so that the console output stays readable.
            return result == IntPtr.Zero ? "IntPtr.Zero" : Marshal.PtrToStringAnsi(result).Replace("\x07", "\\x07");
        }

        /// <summary>Reads what the library writes into a host-side pipe to a file.</summary>
        private static int ReadPipe(string name, string file, Func<string, int> start)
        {
            // The server exists before start runs, so the library can connect to it as a client.
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var reader = Task.Run(() =>
                {
                    pipe.WaitForConnection();
                    using (var output = File.Create(file))
                        pipe.CopyTo(output);
                });
                // start runs on the calling thread while the reader task copies everything until
                // the library closes its end.
                int result = start(@"\\.\pipe\" + name);
                // Waiting makes sure the file is complete and closed before the caller reads its
                // length.
                reader.Wait();
                return result;
            }
        }
    }
}
