/*
 * Plays the print host for the tests. Init, JobSettings, Options and Convert copy managed strings
 * and the job header into unmanaged memory, call the matching WpsDll entry point and free the
 * memory in finally. Conversion input and output travel through named pipes that Host serves on
 * background tasks. Commands walks the ESC commands of a job or of the output, and JobDots and
 * PassStream use it to count set bits per plane and to rebuild passes, feeds and nozzle rows. The
 * tests call Init, JobSettings, Options and then Convert, and the assembly attribute runs them one
 * at a time because Log and OnStatus are static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// WpsDll keeps all its state in statics.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WPS_DLL.Tests
{
    /// <summary>
    /// Does the print host's part: hands strings in as IntPtr, owns the pipes, reads the pass
    /// stream back.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The printer answer passed to each conversion by default; tests change it to get -10.
        /// </summary>
        public const string Answer = "\x07PtMngCom*CM8;*HS8,600;@PG4096;";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static string Settings { get { return Path.Combine(Root, "settings"); } }
        public static byte[] SampleJob(string pq = "1")
        {
            byte[] job = File.ReadAllBytes(Path.Combine(Root, "example", "SAMPLE.job"));
            // Only the first "*PQ1;" is replaced; with the default "1" the content stays the same.
            return Replace(job, "*PQ1;", "*PQ" + pq + ";");
        }

        public static readonly List<string> Log = new List<string>();
        public static Action<int, int> OnStatus;
        /// <summary>
        /// Each log text arrives as a pointer to a UTF-16 string and is copied into Log, and the
        /// level is ignored; both delegates are static fields, so every Init passes the same
        /// instances.
        /// </summary>
        private static readonly WpsDll.WriteLog writeLog = (level, text) => Log.Add(Marshal.PtrToStringUni(text));
        private static readonly WpsDll.StatusReportCallBack status = (kind, value) => OnStatus?.Invoke(kind, value);

        private static string FindRoot(string dir)
        {
            // Walks up from the test binaries' folder until a folder contains "settings". TrimEnd
            // makes GetDirectoryName drop the last folder, so "C:\r\bin\" becomes "C:\r\bin" and
            // then "C:\r". At the drive root GetDirectoryName gives null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "settings")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static byte[] Replace(byte[] data, string from, string to)
        {
            // Byte offsets equal character offsets because every string here is ASCII; when the
            // pattern is missing, the input array itself is returned.
            int at = WpsDll.ByteSearch(data, Encoding.ASCII.GetBytes(from));
            return at < 0 ? data : data.Take(at).Concat(Encoding.ASCII.GetBytes(to)).Concat(data.Skip(at + from.Length)).ToArray();
        }

        public static int Init(string folder)
        {
            // Init resets Log and OnStatus, so JobSettings, which calls Init, wipes any handler
            // set before it.
            Log.Clear();
            OnStatus = null;
            // The string memory is freed as soon as the call returns.
            IntPtr p = Marshal.StringToHGlobalAuto(folder);
            try { return WpsDll.WpsInitialSettings(p, writeLog, status); }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>A new folder with SAMPLE.ZIP made of the sample settings but the files left out.</summary>
        public static string ZipFolder(params string[] leaveOut)
        {
            // A new folder for each call keeps the tests apart: the settings are copied into a
            // content subfolder and zipped, and the subfolder is deleted, so only SAMPLE.ZIP
            // remains.
            string dir = Path.Combine(Path.GetTempPath(), "wps" + Guid.NewGuid().ToString("N"));
            string content = Path.Combine(dir, "content");
            Directory.CreateDirectory(content);
            foreach (string file in Directory.GetFiles(Settings).Where(f => !leaveOut.Contains(Path.GetFileName(f))))
                File.Copy(file, Path.Combine(content, Path.GetFileName(file)));
            ZipFile.CreateFromDirectory(content, Path.Combine(dir, "SAMPLE.ZIP"));
            Directory.Delete(content, true);
            return dir;
        }

        /// <summary>Init, then WpsJobSettings (or ...Exe) with the job's first 256 bytes; null for IntPtr.Zero.</summary>
        public static string JobSettings(string folder, byte[] job, bool exe = false, string deviceDefaults = "")
        {
            Init(folder);
            IntPtr model = Marshal.StringToHGlobalAuto("SAMPLE");
            IntPtr header = Marshal.AllocHGlobal(256);
            IntPtr defaults = Marshal.StringToHGlobalAnsi(deviceDefaults);
            try
            {
                // The header is exactly 256 bytes, and a job shorter than that makes Marshal.Copy
                // throw.
                Marshal.Copy(job, 0, header, 256);
                IntPtr result = exe ? WpsDll.WpsJobSettingsExe(model, header, defaults, deviceDefaults.Length)
                    : WpsDll.WpsJobSettings(model, header, defaults, deviceDefaults.Length);
                // The returned text is read as ANSI, and callers take null as failure.
                return result == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(result);
            }
            finally
            {
                Marshal.FreeHGlobal(model);
                Marshal.FreeHGlobal(header);
                Marshal.FreeHGlobal(defaults);
            }
        }

        public static int Options(string options)
        {
            IntPtr p = Marshal.StringToHGlobalAuto(options);
            try { return WpsDll.WpsOptionSettings(p); }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Runs a host-side output pipe, calls start with its name, and returns the result with
        /// what came out of the pipe (null when the library never connected, or with hungUp, when
        /// the host closes the pipe as soon as the library connects and then sets hungUp).
        /// </summary>
        public static byte[] ReadOutput(Func<string, int> start, out int result, ManualResetEventSlim hungUp = null)
        {
            // A unique name for each call keeps the pipes of successive tests apart; the server
            // accepts one client and only reads, while the library writes.
            string name = "wpsout" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var reader = Task.Run(() =>
                {
                    // Once the library connects, the task either hangs up at once and signals
                    // hungUp, or copies until the library closes its end.
                    pipe.WaitForConnection();
                    if (hungUp != null)
                    {
                        pipe.Dispose();
                        hungUp.Set();
                        return null;
                    }
                    var output = new MemoryStream();
                    pipe.CopyTo(output);
                    return output.ToArray();
                });
                result = start(@"\\.\pipe\" + name);
                // A successful or terminated run gives the reader 30 s to finish and any other
                // result gives it 500 ms; a reader still waiting after that yields null.
                return reader.Wait(result == 0 || result == -9 ? 30000 : 500) ? reader.Result : null;
            }
        }

        /// <summary>
        /// WpsConversionStart with the job written into a host-side input pipe; with hangUp, once
        /// the host has closed the output pipe.
        /// </summary>
        public static byte[] Convert(byte[] job, out int result, string answer = Answer, bool hangUp = false)
        {
            var hungUp = hangUp ? new ManualResetEventSlim() : null;
            string name = "wpsin" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var writer = Task.Run(() =>
                {
                    // Waits for the library to connect and, with hangUp, until the output pipe has
                    // been closed, so the job reaches the library only after its output is gone.
                    pipe.WaitForConnection();
                    hungUp?.Wait();
                    // A failed write is ignored, so the task ends either way.
                    try { pipe.Write(job, 0, job.Length); pipe.Flush(); }
                    catch (IOException) { }
                });
                return ReadOutput(outName =>
                {
                    IntPtr ans = Marshal.StringToHGlobalAnsi(answer);
                    // The pipe names go as UTF-16 and the answer as ANSI with its character count;
                    // all three are freed once the start call returns.
                    IntPtr inPtr = Marshal.StringToHGlobalUni(@"\\.\pipe\" + name);
                    IntPtr outPtr = Marshal.StringToHGlobalUni(outName);
                    try { return WpsDll.WpsConversionStart(ans, answer.Length, inPtr, outPtr); }
                    finally { Marshal.FreeHGlobal(ans); Marshal.FreeHGlobal(inPtr); Marshal.FreeHGlobal(outPtr); }
                }, out result, hungUp);
            }
        }

        /// <summary>The ESC commands from start on: group letter, value, command letter, payload offset.</summary>
        public static IEnumerable<Tuple<char, string, char, int>> Commands(byte[] data, int start)
        {
            int i = start;
            while (i < data.Length)
            {
                // Bytes outside commands are passed over one at a time until the next ESC.
                if (data[i] != 0x1b) { i++; continue; }
                // ESC E, the reset, ends the walk.
                if (data[i + 1] == 'E') yield break;
                // Byte i+1 is the parameter character and i+2 the group letter; the value runs
                // from i+3 up to the first capital letter, which is the command, so ESC * b 12 V
                // gives ('b', "12", 'V', offset after V).
                int j = i + 3;
                while (data[j] < 'A' || data[j] > 'Z') j++;
                string value = Encoding.ASCII.GetString(data, i + 3, j - i - 3);
                char command = (char)data[j];
                char group = (char)data[i + 2];
                i = j + 1;
                yield return Tuple.Create(group, value, command, i);
                // For raster rows (group b, V or W) the value is the payload length, so the walk
                // jumps over the data, whose bytes could otherwise be read as ESC.
                if (group == 'b' && (command == 'V' || command == 'W'))
                    i += int.Parse(value);
            }
        }

        public static int Bits(byte[] data, int start, int count)
        {
            int bits = 0;
            for (int i = start; i < start + count; i++)
                for (int b = data[i]; b != 0; b &= b - 1) bits++;
            return bits;
        }

        /// <summary>Dots per plane of a raster job.</summary>
        public static int[] JobDots(byte[] job)
        {
            var dots = new int[4];
            int plane = 0;
            // Counting starts at the raster start command, so header bytes are never read as rows.
            foreach (var c in Commands(job, WpsDll.ByteSearch(job, Encoding.ASCII.GetBytes("\x1b*r0A"))))
            {
                if (c.Item1 == 'b' && (c.Item3 == 'V' || c.Item3 == 'W'))
                {
                    dots[plane] += Bits(job, c.Item4, int.Parse(c.Item2));
                    // A V row moves to the next plane and a W row ends the group, so V, V, V, W
                    // fills planes 0 to 3.
                    plane = c.Item3 == 'W' ? 0 : plane + 1;
                }
            }
            return dots;
        }
    }

    /// <summary>One pass of the output: its feed, number, CR offset and per plane one row per nozzle.</summary>
    internal class Pass
    {
        /// <summary>
        /// Feed is the sum of the ESC*h..P feeds since the previous pass, Number is the negation of
        /// the pass's ESC*p..P value, and Cr comes from ESC*h..I.
        /// </summary>
        public int Feed, Number, Cr;
        public List<List<byte[]>> Planes = new List<List<byte[]>>();
    }

    /// <summary>The pass stream as the printer reads it.</summary>
    internal class PassStream
    {
        public string Pm;
        public List<Pass> Passes = new List<Pass>();
        public int FinalFeed;
        /// <summary>The last feed, ESC*h&lt;n&gt;F: the end margin past the last line.</summary>
        public int EndFeed;
        /// <summary>The stream ends in exactly the raster end command and the reset.</summary>
        public bool Ended;

        public PassStream(byte[] data)
        {
            int first = Array.IndexOf(data, (byte)0x1b);
            // The text before the first ESC is the PM command string.
            Pm = Encoding.ASCII.GetString(data, 0, first);
            Pass pass = null;
            int feed = 0;
            foreach (var c in Host.Commands(data, first))
            {
                // Feeds add up until a pass starts, which takes the sum and resets it to zero.
                if (c.Item1 == 'h' && c.Item3 == 'P')
                    feed += int.Parse(c.Item2);
                else if (c.Item1 == 'h' && c.Item3 == 'F')
                    EndFeed = int.Parse(c.Item2);
                else if (c.Item1 == 'p' && c.Item3 == 'P' && c.Item2.StartsWith("-"))
                {
                    Passes.Add(pass = new Pass { Number = -int.Parse(c.Item2), Feed = feed });
                    feed = 0;
                }
                else if (c.Item1 == 'h' && c.Item3 == 'I')
                    pass.Cr = int.Parse(c.Item2);
                else if (c.Item1 == 'b' && c.Item3 == 'P')
                    pass.Planes.Add(new List<byte[]>());
                else if (c.Item1 == 'b' && c.Item3 == 'V')
                    pass.Planes.Last().Add(data.Skip(c.Item4).Take(int.Parse(c.Item2)).ToArray());
            }
            // What remains after the last pass is the feed that follows it.
            FinalFeed = feed;
            // The literal is split before E because "\x1bE" would read E as a third hex digit of
            // the escape.
            Ended = data.Skip(data.Length - 6).SequenceEqual(Encoding.ASCII.GetBytes("\x1b*rC\x1b" + "E"));
        }

        /// <summary>Dots per plane, as Host.JobDots counts them.</summary>
        public int[] Dots()
        {
            // Passes with fewer planes add nothing for the planes they lack.
            return Enumerable.Range(0, 4).Select(plane => Passes.Where(p => p.Planes.Count > plane)
                .Sum(p => p.Planes[plane].Sum(row => Host.Bits(row, 0, row.Length)))).ToArray();
        }
    }
}
