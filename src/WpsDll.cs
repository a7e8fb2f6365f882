/*
 * Converts a raster print job read from a named pipe into a stream of escape-coded pass, plane and
 * row commands for a multi-pass head, and also produces nozzle-check patterns, exposing both
 * through static entry points for a native caller. The caller first registers its log and status
 * callbacks and the settings directory. It then submits a model name and job header, from which a
 * pass condition and head model are loaded from a settings archive and a rewritten command string
 * is returned. Options may follow; conversion then reads the input pipe band by band and queues
 * output through a producer/consumer writer. Static fields carry resolutions, feeds, the current
 * pass condition, the cancel and one-pass flags, and a state value that gates some calls. Socket
 * helpers send byte arrays or files to a TCP endpoint.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Buffers;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Drawing;

namespace WPS_DLL
{
    /// <summary>
    /// Exposed to COM with an automatically generated dual interface, but every entry point is
    /// static and all job state lives in static fields, so every caller in one process shares the
    /// same settings, flags and pipes.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class WpsDll
    {
        /// <summary>
        /// Byte length of the last row written by writeHeadBandImage; it is overwritten per row, so
        /// after a pass it holds the length of the final row of the final plane.
        /// </summary>
        private static int prevDataWidth = 0;

        /// <summary>
        /// Option keys checked by checkCommandOptions; OutFile, Abort and PmAns are stored in
        /// arguments under these strings just like the literal keys listed there.
        /// </summary>
        private const string OutFile = "--output";
        // launch abort flag invoker
        private const string Abort = "--abort-notification-file";
        // PMans
        private const string PmAns = "--PMans";

        // Return Cord
        private const int errorCode = -1;
        private const int normalCode = 0;

        // Original File Header Buffer Size
        private const int orgFileHeadSize = 256;

        /// <summary>
        /// Row width in bits, rounded up to a multiple of 64, last computed by QueOutHeader or
        /// writeOutHeader.
        /// </summary>
        private static ulong bandTotalBit;
        /// <summary>
        /// Width in bits of one pass band as announced in the output header; QueAttachData sizes
        /// each copied row as pathBandBit / 8 bytes, so the header has to be queued first.
        /// </summary>
        private static ulong pathBandBit;
        public static int nozzleResolution;
        public static int blankBand;
        public static int moeResolution;

        /// <summary>
        /// Pipe clients opened by OpenPipe: inPipe carries the source raster read through inStream,
        /// and outPipe receives the converted stream; the entry point that opened them closes them.
        /// </summary>
        private static NamedPipeClientStream inPipe;
        private static NamedPipeClientStream outPipe;

        /// <summary>
        /// Signalled by the socket callbacks so the synchronous client methods can block until an
        /// asynchronous connect, send or receive finishes; each client method resets all three
        /// before it starts.
        /// </summary>
        private static ManualResetEvent connectDone = new ManualResetEvent(false);
        private static ManualResetEvent sendDone = new ManualResetEvent(false);
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        /// <summary>
        /// Text collected by ReceiveCallback once the peer closes; every client method resets it to
        /// empty and returns it.
        /// </summary>
        private static String response = String.Empty;

        // Pinned buffer handed back to the caller
        private static GCHandle resultHandle;

        /// <summary>
        /// Per-receive context passed as the async state to BeginReceive; ReceiveCallback appends
        /// each chunk of up to BufferSize bytes, decoded as ASCII, to sb until a zero-length read
        /// arrives.
        /// </summary>
        public class StateObject
        {
            // Client socket.  
            public Socket workSocket = null;
            // Size of receive buffer.  
            public const int BufferSize = 1024;
            // Receive buffer.  
            public byte[] buffer = new byte[BufferSize];
            // Received data string.  
            public StringBuilder sb = new StringBuilder();
        }

        /*** Global variants ***/
        // InBand processor
        private static InBandManager2 rtlFile = null;
        // Conversion Abort Flag
        private static bool abortProcess = false;
        // CV TERMINATE BY FUNC
        private static bool cancelTransform = false;
        // Set completion by WpsFileSystemWatch
        private static FileSystemWatcher watcher = null;

        // ONE PASS ADD
        private static FileSystemWatcher onePassWatcher = null;
        private static bool onePassEnable = false;

        // ONE PASS ADD ACTIVE
        private static int onePassAddFlag = 0;

        // Wide head
        private static int headFeedQuant = 0;
        // Direction
        private static int onePassAddFeed = 0;

        // original file header
        private static byte[] orgFileHeader = new byte[orgFileHeadSize];

        /// <summary>
        /// Nozzle-check geometry passed to NozzleCheckPattern; the interval is also the feed in
        /// nozzle lines between check scans, and StartNozzleCheck derives its scan count from
        /// nozzleCheckStep / nozzleCheckInterval, which is 50 with these defaults.
        /// </summary>
        public static int nozzleCheckInterval = 2;
        public static int nozzleCheckWidth = 32;
        public static int nozzleCheckStep = 100;

        /******** EXE VERSION VARIANTS *********/
        // Command Line Options
        private static Dictionary<string, string> arguments = new Dictionary<string, string>();

        /********** DLL VERSION VARIANTS *********/
        private static string baseDirectory = "";
        /// <summary>
        /// Model name from the last settings call; settings files are looked up as printerName plus
        /// .ZIP or .WPS under baseDirectory.
        /// </summary>
        private static string printerName = "";
        private static string vjDefault = "";
        /// <summary>
        /// Pass division condition for nozzle checks, set by WpsNozzleCheckSetting; writeOutHeader
        /// divides the band width by its passCR.
        /// </summary>
        private static PassDivCond passDivConds = null;

        private static int printerColorMode = 0;
        private static List<PhysicalHeadInfo> headInfos = new List<PhysicalHeadInfo>();
        private static List<PassRearrangementCondition> passConditions = new List<PassRearrangementCondition>();
        /// <summary>
        /// physicalHead, passRearrangementCondition and headBlock are built by JobSettings;
        /// WpsConversionStart refuses to run while either of the first two is null, and
        /// StartConversion uses all three.
        /// </summary>
        private static PhysicalHead physicalHead = null;
        private static PassRearrangementCondition passRearrangementCondition = null;
        private static HeadBlock headBlock = null;
        /// <summary>
        /// Job parameters parsed from the 256-byte header; SetOptionParameter later fills in plane
        /// and layer selections.
        /// </summary>
        private static JobParameter parameter;

        // callback functions
        public delegate void WriteLog(int logLevel, IntPtr logValue);
        /// <summary>
        /// Native log callback; outLog discards messages while it is null.
        /// </summary>
        private static WriteLog pWriteLog = null;

        /// <summary>
        /// Status callback that receives a ReportStatus kind and a value; StatusReport forwards
        /// only the Progress and Spool kinds to it.
        /// </summary>
        public delegate void StatusReportCallBack(int kind, int statusValue);
        private static StatusReportCallBack pStatusReportCallBack = null;

        /// <summary>
        /// Passed to the log callback as an int; entry points log their names at Critical and
        /// details go out at Trace.
        /// </summary>
        public enum LogLevel { Critical = 1, Trace = 2 }

        // Error code
        public enum WpsErrorCode
        {
            /// <summary>
            /// Returned as ints by the entry points; WpsOptionSettings returns the literal -3,
            /// which equals WPS_ERROR_EFFECT, when it is called in the wrong state.
            /// </summary>
            WPS_ERROR_NONE = 0,
            WPS_ERROR_INITIALIZE = -1,
            WPS_ERROR_CONFIGFILE = -2,
            WPS_ERROR_EFFECT = -3,
            WPS_ERROR_NOPQ = -4,
            WPS_ERROR_PIPE = -5,
            WPS_ERROR_OPTION = -6,
            WPS_ERROR_CONVERSION = -7,
            WPS_ERROR_TIMEOUT = -8,
            WPS_ERROR_CONVERSION_BREAK = -9,
            WPS_ERROR_PRINTER = -10,
        }

        /// <summary>
        /// Reported through StatusReport with the Status kind, which StatusReport filters out, so
        /// the callback never sees it; internally the value gates WpsOptionSettings,
        /// WpsConversionTerminate and WpsOnePassAdd.
        /// </summary>
        private enum WpsStatusCode
        {
            WPS_STATUS_INITIAL = 0,
            WPS_STATUS_READY = 1,
            WPS_STATUS_CONFIGFILE = 2,
            WPS_STATUS_PMCOM = 3,
            WPS_STATUS_CONVERSION = 4,
        }

        /// <summary>
        /// Becomes READY on init, CONFIGFILE and then PMCOM after a successful job or nozzle-check
        /// setting, and CONVERSION while a job runs; WpsConversionStart sets READY again when it
        /// finishes.
        /// </summary>
        private static WpsStatusCode stateTrans = WpsStatusCode.WPS_STATUS_INITIAL;

        /// <summary>
        /// True when settings come through WpsJobSettings and false through WpsJobSettingsExe;
        /// JobSettings sets it on every call.
        /// </summary>
        public static Boolean isOnlyZipFile = true;

        /// <summary>
        /// Queues the job header: a 0x07 byte, the rewritten command string, a language switch, the
        /// source width in bits and the height if known, the per-pass band width, the negated plane
        /// count and the start feed. The band width is width * bitPerPix / passCR rounded up to 64
        /// bits. For example, 1000 px at 2 bits with passCR 3 gives 2000 / 3 = 666, which rounds to
        /// 704. Both bandTotalBit and pathBandBit take that value.
        /// </summary>
        private static void QueOutHeader(QueueProducer outWriter, string pmCommands, Size imageSize, int bitPerPix, int? simpleColorMode, int moeFeed, int passCR)
        {
            // A null writer turns every Que* method into a no-op, so callers need no separate
            // check.
            if (outWriter == null) return;
            outWriter.AddData(new byte[] { 0x07 });
            outWriter.AddData(Encoding.ASCII.GetBytes(pmCommands));

            outWriter.AddData(Encoding.ASCII.GetBytes("\x1b%B0P"));                     // PJL Lang
            ulong bandBit = (ulong)(imageSize.Width * bitPerPix / passCR);
            bandBit = (bandBit % 64ul) > 0 ? (bandBit + 63) / 64 * 64 : bandBit;
            bandTotalBit = bandBit;

            // The full source row in bits goes out here, while the reduced per-pass band width
            // follows as its own *h...S command.
            string cmdString = "\x1b*r" + ((ulong)(imageSize.Width * bitPerPix)).ToString() + "S";
            if (imageSize.Height > 0) cmdString += "\x1b*r" + imageSize.Height.ToString() + "T";

            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));

            pathBandBit = bandBit;
            cmdString = "\x1b*h" + bandBit.ToString() + "S";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));

            // simpleColorMode is nullable, and a null value formats as an empty string, leaving
            // the command without a number.
            cmdString = "\x1b*r-" + simpleColorMode.ToString() + "U";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));

            outWriter.AddData(Encoding.ASCII.GetBytes("\x1b*r0P"));
            // moeFeed is the initial paper feed in feed units, computed by the caller from 5 mm
            // plus the start feed.
            outWriter.AddData(Encoding.ASCII.GetBytes("\x1b*h" + moeFeed.ToString() + "F"));
            outWriter.AddData(Encoding.ASCII.GetBytes("\x1b*p0P\x1B*p1Y"));

        }
        /// <summary>
        /// Queues the start of one pass: an optional paper feed, the pass number and the carriage
        /// offset. A zero feed emits no feed command. A feed of magnitude 32767 or more is split
        /// into chunks of at most 32767 carrying the sign of the total, and between chunks the
        /// pass-select command for the previous pass number is repeated. For example, 70000 becomes
        /// 32767, 32767 and 4466.
        /// </summary>
        private static void QuePassHeader(QueueProducer outWriter, int passNum, int offsetCR, int paperFeed = 0)
        {
            if (outWriter == null) return;
            string cmdString;
            if (paperFeed != 0)
            {
                int mfeed = 32767;
                if (Math.Abs(paperFeed) < mfeed)
                {
                    cmdString = "\x1b*h" + paperFeed.ToString() + "P";
                    outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
                }
                else
                {
                    int remain = paperFeed;
                    while (remain != 0)
                    {
                        // Every chunk but the last has magnitude 32767 and the last takes the
                        // remainder, so the chunks always add up to paperFeed; 65534 gives exactly
                        // two full chunks.
                        int val = (Math.Abs(remain) < mfeed) ? remain : mfeed * Math.Sign(paperFeed);
                        cmdString = "\x1b*h" + val.ToString() + "P";

                        outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
                        remain -= val;
                        if (Math.Abs(remain) > 0)
                            outWriter.AddData(Encoding.ASCII.GetBytes("\x1b*p" + (passNum - 1).ToString() + "P\x1B*p1Y"));

                    }
                }
            }
            // Pass numbers wrap at 130000 and are sent after a minus sign; unlike writePassHeader,
            // no 1 is added here.
            cmdString = "\x1b*p-" + (passNum % 130000).ToString() + "P";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1b*h" + offsetCR.ToString() + "I";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
        }

        /// <summary>
        /// Queues the selector for colour plane planeNum followed by two zero-valued *h settings;
        /// the plane's rows follow through QueHeadBandImage.
        /// </summary>
        private static void QuePlaneHeader(QueueProducer outWriter, int planeNum)
        {
            if (outWriter == null) return;
            string cmdString = "\x1b*b0M";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1b*b" + planeNum.ToString() + "P";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1b*h0T";
            cmdString += "\x1b*h0B";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
        }

        /// <summary>
        /// Queues one row command with the byte count size for each nozzle row, followed by a copy
        /// of the first size bytes of that row's pooled memory. A size of 0 still emits the command
        /// but no data. Each row must hold at least size bytes, or Slice throws.
        /// </summary>
        private static void QueHeadBandImage(QueueProducer outWriter, List<IMemoryOwner<byte>> bandData, int size, bool reverse = false)
        {
            if (outWriter == null) return;
            string cmdString;
            // Set in reverse order so that nozzles are sorted from the bottom up.
            if (!reverse)
            {
                foreach (var memory in bandData)
                {
                    cmdString = "\x1b*b" + size.ToString() + "V";
                    outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
                    if (size > 0)
                    {
                        outWriter.AddData(memory.Memory.Slice(0, size).ToArray());
                    }
                }
            }
            else
            {
                for (int c = bandData.Count - 1; c >= 0; c--)
                {
                    cmdString = "\x1b*b" + size.ToString() + "V";
                    outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
                    if (size > 0)
                    {
                        outWriter.AddData(bandData[c].Memory.Slice(0, size).ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// Queues planes in list order, numbered from 0, and stops once colorModeLimit planes are
        /// sent; for example, six planes with a limit of 4 send planes 0 to 3. The limit is checked
        /// after each plane, so a non-empty list sends at least one plane even when the limit is 0.
        /// </summary>
        private static void QuePlaneData(QueueProducer outWriter, List<List<IMemoryOwner<byte>>> planeData, int size, int colorModeLimit, bool reverse = false)
        {
            if (outWriter == null) return;
            int colorPlane = 0;
            foreach (var bandData in planeData)
            {
                QuePlaneHeader(outWriter, colorPlane++);
                QueHeadBandImage(outWriter, bandData, size, reverse);
                if (colorPlane >= colorModeLimit) return;
            }
        }
        /// <summary>
        /// Queues the closing feed, the final feed amount, the end-of-raster command and the reset
        /// command, then calls EndOfProduce on the producer.
        /// </summary>
        private static void QueFinalize(QueueProducer outWriter, int paperFeed = 0, int lastPassFeed = 0)
        {
            if (outWriter == null) return;
            string cmdString = "\x1b*h" + paperFeed.ToString() + "P";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));

            cmdString = "\x1b*h" + lastPassFeed.ToString() + "F";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));

            cmdString = "\x1b*rC";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1B" + "E";
            outWriter.AddData(Encoding.ASCII.GetBytes(cmdString));
            outWriter.EndOfProduce();

        }
        /// <summary>
        /// Stops the consumer before queuing the cancel command and ending production;
        /// StartConversion's cancel path calls QueFinalize afterwards and waits until
        /// IsConsumerRunning is false.
        /// </summary>
        private static void QueCancel(QueueProducer outWriter)
        {
            if (outWriter == null) return;

            outWriter.StopConsumer();
            string cancelCmd = "\x1B*E1E";
            outWriter.AddData(Encoding.ASCII.GetBytes(cancelCmd));
            outWriter.EndOfProduce();
        }
        /// <summary>
        /// Copies the raster part of an existing file into the queue, resizing each row to the
        /// current band width. It reads characters up to *FF and on to the next ';', and continues
        /// only if that header starts with 0x07 and contains one of two marker strings and *CM8;.
        /// It then skips to the \x1b*r0P command that QueOutHeader also emits and parses commands
        /// one by one. Rows are padded with zeros or cut to pathBandBit / 8 bytes: with 704 bits, a
        /// 100-byte row keeps 88 bytes and a 50-byte row gains 38 zeros.
        /// </summary>
        private static void QueAttachData(QueueProducer outWriter, string attachFileName)
        {
            if (outWriter == null) return;
            // A null, empty or missing file name adds nothing to the queue.
            if (attachFileName == null || attachFileName == "") return;
            if (!File.Exists(attachFileName)) return;

            using (var br = new BinaryReader(new FileStream(attachFileName, FileMode.Open), Encoding.ASCII))
            {
                string wcmd = "";
                while (wcmd.IndexOf("*FF") < 0 && br.BaseStream.Position < br.BaseStream.Length) wcmd += br.ReadChar();
                if (wcmd != "")
                    while (wcmd.LastIndexOf(";") != (wcmd.Length - 1) && br.BaseStream.Position < br.BaseStream.Length) wcmd += br.ReadChar();
                else
                    return;

                // WHEN BELOW 3 CASE, EXIT
                if (wcmd[0] != 7) return;
                if (wcmd.IndexOf("Sybelix_PM") < 0 && wcmd.IndexOf("PtMngCom") < 0) return;
                if (wcmd.IndexOf("*CM8;") < 0) return;
                // Depends on pathBandBit from an earlier QueOutHeader call; it is read once, so
                // every row of the file gets the same width.
                byte[] newData = new byte[pathBandBit / 8];
                wcmd = "";
                while ((wcmd.IndexOf("\x1b*r0P") < 0) && (br.BaseStream.Position < br.BaseStream.Length)) wcmd += br.ReadChar();


                while ((br.BaseStream.Position < br.BaseStream.Length))
                {
                    // GET PM ANALYZE
                    wcmd = "";
                    // Accumulates one command: characters are appended until one in A..Z
                    // (0x41..0x5A) ends it, so digits and lowercase letters stay inside the
                    // command.
                    do
                    {
                        wcmd += br.ReadChar();
                    }
                    while (wcmd.Last() < 0x41 || wcmd.Last() > 0x5a);
                    // Non-row commands are forwarded unchanged, except the end-of-raster command,
                    // which ends the copy without being forwarded.
                    if (wcmd.Last() != 'V')
                    {
                        if (wcmd.StartsWith("\x1b*rC")) return;
                        outWriter.AddData(Encoding.ASCII.GetBytes(wcmd));
                        continue;
                    }
                    // Row commands whose prefix is not \x1b*b are dropped without being forwarded.
                    if (wcmd.Substring(0, 3) != "\x1b*b")
                    {
                        continue;
                    }
                    // The byte count lies between the three-character prefix and the final V; for
                    // example, \x1b*b96V gives 96.
                    int byteSize = int.Parse(wcmd.Substring(3, wcmd.Length - 4));
                    byte[] rowData = br.ReadBytes(byteSize);
                    // Cleared before each copy, so a short row leaves zeros in the tail instead of
                    // bytes from the previous row.
                    Array.Clear(newData, 0, newData.Length);
                    Array.Copy(rowData, newData, Math.Min(byteSize, newData.Length));
                    wcmd = String.Format("\x1b*b{0}V", newData.Length);
                    outWriter.AddData(Encoding.ASCII.GetBytes(wcmd));
                    // A clone is queued because newData is reused for the next row.
                    outWriter.AddData((byte[])newData.Clone());

                }
            }
            return;
        }
        /// <summary>
        /// Returns the first index at or after offset where pattern occurs in src, or -1. A
        /// candidate must match the first byte; the remaining bytes are then compared from the end
        /// of the pattern back to index 1, and reaching j == 0 means a full match, so a one-byte
        /// pattern matches on its first byte alone. An offset beyond src.Length - pattern.Length
        /// returns -1 without scanning.
        /// </summary>
        public static int ByteSearch2(byte[] src, byte[] pattern, int offset = 0)
        {
            if (offset > (src.Length - pattern.Length)) return -1;
            int maxFirstCharSlot = src.Length - pattern.Length + 1;
            for (int i = offset; i < maxFirstCharSlot; i++)
            {
                if (src[i] != pattern[0])
                    continue;
                int j = pattern.Length - 1;
                while (j >= 1 && src[i + j] == pattern[j]) j--;
                if (j == 0) return i;
            }
            return -1;
        }
        /// <summary>
        /// Pointer-based search that returns the index of the first full match of needle at or
        /// after startOffset, or -1. hEnd is one past the last start position where the whole
        /// needle still fits: for a 10-byte haystack and a 3-byte needle, starts 0 to 7 are tried.
        /// A needle longer than the haystack puts hEnd below h, so the loop never runs. The result
        /// is narrowed to int.
        /// </summary>
        public static unsafe int ByteSearch(byte[] haystack, byte[] needle, long startOffset = 0)
        {
            fixed (byte* h = haystack) fixed (byte* n = needle)
                {
                    byte* hNext = h + startOffset;
                    byte* hEnd = h + haystack.LongLength + 1 - needle.LongLength;
                    byte* nEnd = n + needle.LongLength;

                    for (; hNext < hEnd; hNext++)
                    {
                        byte* hInc = hNext, nInc = n;
                        while (*nInc == *hInc)
                        {
                            hInc = hInc + 1;
                            if (++nInc == nEnd)
                                return (int)(hNext - h);
                        }
                    }
                    return -1;
                }
        }
        /// <summary>
        /// Returns the command that starts at the first occurrence of pickCommand, up to and
        /// including the next ';', or an empty string if either is missing. For example, picking
        /// *HS from ...*HS360,600;*PG... gives *HS360,600;. The match is a plain substring search,
        /// so a shorter key such as HS also matches inside *HS.
        /// </summary>
        private static string PickPmCommand(string pmCommand, string pickCommand)
        {
            string res = "";
            int pos = 0;
            if ((pos = pmCommand.IndexOf(pickCommand)) >= 0)
            {
                int temppos = pmCommand.IndexOf(";", pos) + 1;
                if (temppos > pos)
                    res = pmCommand.Substring(pos, temppos - pos);
            }
            return res;
        }
        /// <summary>
        /// Edits a command string in one of three ways. With an empty addCommand and a non-empty
        /// oldComHead, the command starting at oldComHead is removed, if present. If the target is
        /// absent (addCommand itself when oldComHead is empty, otherwise oldComHead), addCommand is
        /// inserted after the ';' ending the first *MS command, or failing that *TM, or *ID, or at
        /// the first '*' when none of them exists. Otherwise the existing command from oldComHead
        /// to its ';' is replaced. An addCommand already present with an empty oldComHead leaves
        /// the string unchanged.
        /// </summary>
        private static string ReplaceAddCommandTop(string pmCommand, string addCommand, string oldComHead = "")
        {
            string res = pmCommand;
            if (addCommand == "" && oldComHead != "")
            {
                string temp = PickPmCommand(pmCommand, oldComHead);
                if (temp != "")
                    res = pmCommand.Replace(temp, "");
            }
            else if (((oldComHead == "") && (pmCommand.IndexOf(addCommand) < 0)) ||
                     ((oldComHead != "") && (pmCommand.IndexOf(oldComHead) < 0)))
            {
                int pos = pmCommand.IndexOf("*");
                int pos1 = pmCommand.IndexOf("*ID");
                int pos2 = pmCommand.IndexOf("*TM");
                int pos3 = pmCommand.IndexOf("*MS");
                int pos4 = pos3;
                if (pos4 < 0) pos4 = pos2;
                if (pos4 < 0) pos4 = pos1;
                if (pos4 >= 0) pos = pmCommand.IndexOf(';', pos4) + 1;
                res = pmCommand.Insert(pos, addCommand);
            }
            else if (oldComHead != "" && pmCommand.IndexOf(oldComHead) >= 0)
            {
                string temp = PickPmCommand(pmCommand, oldComHead);
                res = pmCommand.Replace(temp, addCommand);
            }
            return res;
        }
        /// <summary>
        /// Inserts addCommand directly before the first *FF, so commands added this way stay ahead
        /// of it; pmCommand is expected to contain *FF.
        /// </summary>
        private static string AddCommandEnd(string pmCommand, string addCommand)
        {
            int pos = pmCommand.IndexOf("*FF");
            return pmCommand.Insert(pos, addCommand);
        }

        /// <summary>
        /// Converts print lines to feed units. The factor moeResolution / nozzleResolution / passPf
        /// is computed first in integer arithmetic: for example, 7200 / 600 / 2 = 6, so 100 lines
        /// become 600 units, and 8640 / 360 / 1 = 24.
        /// </summary>
        private static int Dot2MoeDot(int printDot)
        {
            return printDot * (moeResolution / nozzleResolution / passRearrangementCondition.passPf);
        }

        // Function for output PRN data
        private static int StartConversion(JobParameter job, string pmAns, InBandManager2 rtlFileHandler, BinaryWriter prnStream, bool showProgress = false)
        {
            // Converts the job read through rtlFileHandler into the queued output and returns a
            // WpsErrorCode as an int. It builds the command header from the job and the printer
            // answer, then runs one loop over image passes and a second over trailing blank
            // passes, and finalizes. Cancellation, timeouts and pipe errors map to distinct codes.
            // Empty job commands or an empty printer answer return WPS_ERROR_CONVERSION before any
            // field is changed.
            if (job.pmCommands.Length <= 0) return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            if (pmAns.Length <= 0) return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            // Ensures that at least as many planes as the head has channels are sent;
            // printerColorMode keeps this raised value for later jobs.
            if (printerColorMode < physicalHead.numberOfChannel) printerColorMode = physicalHead.numberOfChannel;
            // Cleared at every start, so a terminate request from an earlier job cannot stop this
            // one.
            cancelTransform = false;

            // Only the first eight characters of the caller's commands are kept as a prefix; every
            // other command is rebuilt below in a fixed order that ends with *FF0;.
            string pmCommand = job.pmCommands.Substring(0, 8);
            if (job.modelID.Length > 0)
                pmCommand += "*ID" + job.modelID.Trim() + ";";
            pmCommand += "*CM8;@OC0,0,0,0;";
            pmCommand += PickPmCommand(pmAns, "*HS");

            // The *HS answer has the form *HS<a>,<b>; and its second field without the ';' becomes
            // nozzleResolution. For example, *HS360,600; gives 600, which replaces the value set
            // by JobSettings for this job.
            string nzl = PickPmCommand(pmAns, "*HS");
            string[] nzls = nzl.Split(new char[] { ',' });
            nozzleResolution = int.Parse(nzls[1].Substring(0, nzls[1].Length - 1));

            pmCommand += PickPmCommand(pmAns, "@PG");
            pmCommand += PickPmCommand(pmAns, "*PC");
            // *IP carries this job's carriage pass count and bits per pixel.
            pmCommand += "*IP" + passRearrangementCondition.passCr.ToString() + "," + job.bitPerPix.ToString() + ";";
            if (job.dotFamily.HasValue)
                pmCommand += "*WF" + job.dotFamily.ToString() + ";";

            pmCommand += "*DN" + job.direction.ToString() + ";";
            pmCommand += passRearrangementCondition.footerCommand;
            if (pmCommand[pmCommand.Length - 1] != ';') pmCommand += ";";

            // The start feed command is copied from the caller's commands, while startFeed below
            // is parsed from the printer answer.
            pmCommand += PickPmCommand(job.pmCommands, "*SF");
            pmCommand += "*FF0;";

            // @BD<n> in the printer answer sets the trailing blank lines to n * (nozzleResolution
            // * passPf) / moeResolution; for example, 720 * 1200 / 7200 = 120. Without @BD, the
            // value set by JobSettings is kept.
            string blank = PickPmCommand(pmAns, "@BD");
            if (blank != "")
            {
                blank = blank.Trim(new char[] { ';' });
                blank = blank.Replace("@BD", "");
                blankBand = int.Parse(blank) * (nozzleResolution * passRearrangementCondition.passPf) / moeResolution;
            }

            int startFeed = 0;
            // *SF<n> in the answer adds n hundredths of a millimetre to the 5 mm initial feed
            // computed further down.
            string ssf = PickPmCommand(pmAns, "*SF");
            if (ssf != "")
            {
                ssf = ssf.Trim(new char[] { ';' });
                ssf = ssf.Replace("*SF", "");
                startFeed = int.Parse(ssf);
            }

            // calculate wide head feed amount
            headFeedQuant = (physicalHead.totalNozzleHeight + onePassAddFeed) * (moeResolution / (nozzleResolution * passRearrangementCondition.passPf));

            // Conversion
            Stopwatch sw;
            int exitCode;
            // The outer try turns a failure while creating the stopwatch or the producer into
            // WPS_ERROR_CONVERSION; the inner try maps the individual exception types.
            try
            {
                sw = new Stopwatch();
                sw.Start();

                // Output goes through a producer queue whose consumer writes to prnStream; the
                // consumer is started before anything is queued and is stopped and disposed in the
                // inner finally.
                var outWriter = new QueueProducer(prnStream, null);
                outWriter.StartConsumer();

                var writer = prnStream;

                try
                {
                    // Row width in pixels is the smaller of the @PG print width (stored by
                    // checkPmAns) divided by bitPerPix and the source width; headByteWidth caps
                    // the bytes sent per row of image passes the same way against the head's band
                    // size.
                    var headImageWidth = Math.Min((int)headBlock.printWidth / job.bitPerPix.Value, job.orgFileImageSize.Width);
                    var imgSize = new Size(headImageWidth, job.orgFileImageSize.Height);
                    var headByteWidth = Math.Min((int)headBlock.printWidth / job.bitPerPix.Value, (int)physicalHead.bandByteSize);

                    // Estimate Total Pass
                    int wholePass = headBlock.EstimateWholePass(job.orgFileImageSize.Height);
                    bool passComplete = false;

                    int passFeed = 0;
                    int processTop = 0;
                    int processBottom = 0;

                    // The first ProceedPass gives the first feed before any data is read.
                    passComplete = headBlock.ProceedPass(out passFeed, out processTop, out processBottom);

                    // physicalHead.ProceedPass gives the distance in print lines to the first
                    // pass, measured against the band already read, and Dot2MoeDot turns it into
                    // feed units.
                    int paperFeed = Dot2MoeDot(physicalHead.ProceedPass(headBlock.baseLine, passFeed, rtlFileHandler.currentBandTop));         // Initial Paper Feed amount = Nozzle_Height - Head_Offset
                                                                                                                                                 // Move ORG Feed 5mm + PM Command Value [SF * 100]
                    int newPaper = (int)((5 + startFeed / 100.0) * moeResolution / 25.4);
                    // newPaper above is the initial feed of (5 + startFeed / 100) mm converted by
                    // moeResolution / 25.4; for example, startFeed 250 at 7200 gives 7.5 * 7200 /
                    // 25.4 = 2125.98, truncated to 2125. revFeed multiplies every feed and stays 1
                    // unless the head model sets reverseFeed.
                    int revFeed = 1;
                    int jobFeed = 0;
                    bool revf = physicalHead.reverseFeed != 0;

                    // With reverse feed and a known height, the source height plus reqTotalLine in
                    // feed units is subtracted from the first feed before revFeed negates it. For
                    // example, 1000 + 40 lines at factor 6 subtract 6240.
                    if ((physicalHead.reverseFeed != 0) && (job.orgFileImageSize.Height > 0))
                    {
                        // Add Original file feed amount
                        jobFeed = Dot2MoeDot(job.orgFileImageSize.Height);
                        jobFeed += Dot2MoeDot(headBlock.reqTotalLine);

                        revFeed = -1;
                        paperFeed -= jobFeed;
                    }
                    else if ((physicalHead.reverseFeed != 0) && (job.orgFileImageSize.Height <= 0))
                    {
                        StatusReport(ReportStatus.Error, (int)WpsErrorCode.WPS_ERROR_CONVERSION);
                        rtlFileHandler.endPickPrnData();
                        throw new TaskCanceledException();
                    }


                    // The plane count in the header is the smaller of the head's channels and
                    // printerColorMode, the same limit applied to each pass's plane data.
                    QueOutHeader(outWriter, pmCommand, imgSize, job.bitPerPix.Value, Math.Min(physicalHead.numberOfChannel, printerColorMode), newPaper, headBlock.passCond.passCr);


                    // Reads the first band from the input pipe before the loop, so currentBandTop
                    // reflects data that has actually arrived.
                    rtlFileHandler.GetNewLines2(0);

                    int progress = 0;

                    StatusReport(ReportStatus.Spool, 0);
                    // Image passes continue while the head block's start line lies before the last
                    // line received; more input is read only when the next pass's top line goes
                    // past currentBandTop.
                    while (headBlock.startLine < rtlFileHandler.currentBandTop)
                    {
                        // Progress runs from 1 to 100 as (currentPass * 99) / wholePass + 1; for
                        // example, pass 50 of 100 reports 50. An unknown height reports -1.
                        if (job.orgFileImageSize.Height > 0)
                            StatusReport(ReportStatus.Progress, (headBlock.currentPass * 99) / wholePass + 1);
                        else
                            StatusReport(ReportStatus.Progress, -1);

                        if (showProgress) Console.Write((headBlock.currentPass).ToString() + "/" + wholePass.ToString() + "\r");
                        StatusReport(ReportStatus.Spool, processTop);
                        // Cancellation is checked once per pass; endPickPrnData is called before
                        // the exception unwinds to the cancel handler.
                        if (cancelTransform)
                        {
                            rtlFileHandler.endPickPrnData();
                            throw new TaskCanceledException();
                        }
                        // CalcPassData and ArrangeVirtualHead run in this order for every pass,
                        // and the result is read back from physicalHead.nozzleData.
                        headBlock.CalcPassData(rtlFileHandler, job.planeSelection, job.layerSelection);
                        physicalHead.ArrangeVirtualHead(headBlock.baseLine, headBlock.virtualHeads, false);
                        var headData = physicalHead.nozzleData;

                        // The feed adds one head height (headFeedQuant) when one-pass add is on
                        // and is negated for reverse feed. For example, feed 600, headFeedQuant
                        // 1200 and flag 1 give 1800, or -1800 with revFeed -1. WpsOnePassAdd can
                        // change the flag between passes.
                        QuePassHeader(outWriter, headBlock.currentPass, headBlock.currentPassCrOffset, (paperFeed + headFeedQuant * onePassAddFlag) * revFeed);

                        QuePlaneData(outWriter, headData, headByteWidth, Math.Min(physicalHead.numberOfChannel, printerColorMode), revf);

                        // When printCount has four entries, entries 1 to 3 are repeat counts for
                        // the plane groups in printCountTable. Each round decrements all three
                        // counts and re-sends, with zero feed, the planes of every group still
                        // above 0. With counts 3, 1 and 2, the first round repeats groups 0 and 2,
                        // the second round repeats group 0, and the third ends, giving 3, 1 and 2
                        // prints in all.
                        if (job.printCount.Count == 4)
                        {
                            var repeatPlanes = new List<int>();
                            var printCounts = job.printCount.Skip(1).ToArray();
                            bool end;
                            do
                            {
                                repeatPlanes.Clear();
                                end = true;
                                for (int pcr = 0; pcr < printCounts.Length; pcr++)
                                {
                                    printCounts[pcr]--;
                                    if (printCounts[pcr] > 0)
                                    {
                                        repeatPlanes.AddRange(headBlock.passCond.printCountTable[pcr]);
                                        // Any group still repeating clears end, and "end &= true"
                                        // leaves it unchanged, so the loop stops only when every
                                        // count has dropped to 0 or below.
                                        end &= false;
                                    }
                                    else
                                        end &= true;
                                }
                                if (!end)
                                {
                                    physicalHead.RepeatCurrentBand(headBlock.baseLine, repeatPlanes, headBlock.virtualHeads);
                                    headData = physicalHead.nozzleData;
                                    QuePassHeader(outWriter, headBlock.currentPass, headBlock.currentPassCrOffset, 0);
                                    // Repeated bands are sent at the head's full band byte size
                                    // rather than at headByteWidth.
                                    QuePlaneData(outWriter, headData, (int)physicalHead.bandByteSize, Math.Min(physicalHead.numberOfChannel, printerColorMode), revf);
                                }
                            }
                            while (!end);
                            physicalHead.ArrangeVirtualHead(headBlock.baseLine, headBlock.virtualHeads, true);
                        }
                        // Advances to the next pass; the feed computed here is sent with the next
                        // pass header, not with the one just queued.
                        passComplete = headBlock.ProceedPass(out passFeed, out processTop, out processBottom);
                        paperFeed = Dot2MoeDot(physicalHead.ProceedPass(headBlock.baseLine, passFeed, rtlFileHandler.currentBandTop));
                        if (headBlock.topLine > rtlFileHandler.currentBandTop)
                            rtlFileHandler.GetNewLines2(headBlock.topLine);
                    }
                    outLog(LogLevel.Trace, "Recieve complete ( " + (rtlFileHandler.currentBandTop + 1) + "Line)\r");

                    // Output Color Plane0 ByteData
                    progress = 0;
                    // Blank passes follow until the start line passes currentBandTop + blankBand.
                    // No input is read and CalcPassData is not called, so the heads are rearranged
                    // from the state SetBlankBand leaves.
                    headBlock.SetBlankBand();
                    while ((headBlock.startLine < rtlFileHandler.currentBandTop + blankBand))
                    {
                        if (showProgress) Console.Write((progress + wholePass + 1).ToString() + "/" + wholePass.ToString() + "\r");
                        if (cancelTransform)
                        {
                            rtlFileHandler.endPickPrnData();
                            throw new TaskCanceledException();
                        }

                        physicalHead.ArrangeVirtualHead(headBlock.baseLine, headBlock.virtualHeads, false);
                        var headData = physicalHead.nozzleData;
                        QuePassHeader(outWriter, headBlock.currentPass, headBlock.currentPassCrOffset, (paperFeed + headFeedQuant * onePassAddFlag) * revFeed);
                        QuePlaneData(outWriter, headData, (int)physicalHead.bandByteSize, Math.Min(physicalHead.numberOfChannel, printerColorMode), revf);

                        headBlock.ProceedPass(out passFeed, out processTop, out processBottom);
                        paperFeed = Dot2MoeDot(physicalHead.ProceedPass(headBlock.baseLine, passFeed, rtlFileHandler.currentBandTop));
                    }

                    // A 5 mm trailing feed in feed units; for example, 5 * 7200 / 25.4 = 1417.32,
                    // truncated to 1417.
                    int endPaper = (int)(5 * moeResolution / 25.4);
                    // The final feed covers the distance from the head's base line to the last
                    // received line plus the 5 mm, signed by revFeed.
                    QueFinalize(outWriter, paperFeed * revFeed, (Dot2MoeDot(rtlFileHandler.currentBandTop - physicalHead.baseLine) + endPaper) * revFeed);
                    rtlFileHandler.endPickPrnData();

                    // Waits in a loop for the consumer to drain the queue while still reacting to
                    // cancellation.
                    while (outWriter.IsConsumerRunning)
                        if (cancelTransform)
                        {
                            rtlFileHandler.endPickPrnData();
                            throw new TaskCanceledException();
                        }

                    outLog(LogLevel.Trace, "TotalSend Pass : " + headBlock.currentPass + "\r");
                    sw.Stop();
                    exitCode = (int)WpsErrorCode.WPS_ERROR_NONE;
                }
                catch (TimeoutException exp)
                {
                    // Timeouts raised while reading or writing are reported as WPS_ERROR_TIMEOUT.
                    outLog(LogLevel.Trace, "StartConversion TIMEOUT : " + exp.Message + "\r\n");
                    StatusReport(ReportStatus.Error, (int)WpsErrorCode.WPS_ERROR_TIMEOUT);

                    exitCode = (int)WpsErrorCode.WPS_ERROR_TIMEOUT;
                }
                catch (TaskCanceledException)
                {
                    // terminated by function
                    if (writer != null) writer.Flush();
                    // Cancel path: flushes prnStream, stops the consumer, queues the cancel and
                    // closing commands, and spins until the consumer is no longer running before
                    // returning WPS_ERROR_CONVERSION_BREAK.
                    QueCancel(outWriter);
                    QueFinalize(outWriter, 0, 0);
                    do
                    {
                    } while (outWriter.IsConsumerRunning);
                    outLog(LogLevel.Trace, "StartConversion : terminate by function call\r\n");
                    exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION_BREAK;
                }
                catch (IOException exp)
                {
                    // terminated by something error on pipe
                    outLog(LogLevel.Trace, "StartConversion : terminate by abnormal pipe state\r\n" + exp.Message);
                    // An IOException from the pipes ends the job with WPS_ERROR_PIPE.
                    exitCode = (int)WpsErrorCode.WPS_ERROR_PIPE;
                }
                catch (Exception exp)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by exception:" + exp.Message + "\r\n" + exp.StackTrace + "\r\n");
                    exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION;
                }
                finally
                {
                    // Runs on every exit from the inner try, success included.
                    outWriter.StopConsumer();
                    outWriter.Dispose();
                }
            }
            catch
            {
                // Covers failures outside the inner try, such as constructing the producer.
                exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            }


            return exitCode;
        }


        // Function for output PNZ data
        private static int StartNozzleCheck(JobParameter job, PassDivCond cond, string pmAns, PipeStream prnStream, PipeStream fileStream, bool showProgress = false)
        {
            // Writes a whole nozzle-check job straight to one or two pipe streams; either stream
            // may be null and is then skipped. The output is a header, wholePass pattern scans,
            // trailing blank passes and a closing feed. The header is built as in StartConversion,
            // but with one carriage pass (*IP1) and the condition's option commands.
            if (job.pmCommands.Length <= 0) return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            if (pmAns.Length <= 0) return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            cancelTransform = false;

            string pmCommand = job.pmCommands.Substring(0, 8);
            if (job.modelID.Length > 0)
                pmCommand += "*ID" + job.modelID.Trim() + ";";
            pmCommand += "*CM8;@OC0,0,0,0;";
            pmCommand += PickPmCommand(pmAns, "*HS");

            string nzl = PickPmCommand(pmAns, "*HS");
            string[] nzls = nzl.Split(new char[] { ',' });
            nozzleResolution = int.Parse(nzls[1].Substring(0, nzls[1].Length - 1));

            pmCommand += PickPmCommand(pmAns, "@PG");
            pmCommand += PickPmCommand(pmAns, "*PC");
            pmCommand += "*IP1," + job.bitPerPix.ToString() + ";";
            if (job.dotFamily.HasValue)
                pmCommand += "*WF" + job.dotFamily.ToString() + ";";

            pmCommand += "*DN" + job.direction.ToString() + ";";
            pmCommand += cond.optionPm;
            if (pmCommand[pmCommand.Length - 1] != ';') pmCommand += ";";

            pmCommand += PickPmCommand(job.pmCommands, "*SF");
            pmCommand += "*FF0;";

            string blank = PickPmCommand(pmAns, "@BD");
            if (blank != "")
            {
                blank = blank.Trim(new char[] { ';' });
                blank = blank.Replace("@BD", "");
                // Scaled by cond.passPF instead of the rearrangement condition; without @BD the
                // blank band is reset to 0.
                blankBand = int.Parse(blank) * (nozzleResolution * cond.passPF) / moeResolution;
            }
            else blankBand = 0;

            // calculate wide head feed amount
            headFeedQuant = (cond.totalNozzle + onePassAddFeed) * (moeResolution / nozzleResolution);

            // COnversion
            Stopwatch sw;
            int exitCode;
            try
            {
                sw = new Stopwatch();
                sw.Start();
                var fileWriter = fileStream;
                var prnWriter = prnStream;

                try
                {
                    // Width is the source width, capped at cond.paperWidth / bitPerPix.
                    var headImageWidth = job.orgFileImageSize.Width > cond.paperWidth / job.bitPerPix.Value ? cond.paperWidth / job.bitPerPix.Value : job.orgFileImageSize.Width;


                    // Scans per colour are (nozzleCheckStep / nozzleCheckInterval) * (head offsets
                    // + 1) + 1. With the defaults and one offset this is 50 * 2 + 1 = 101, so four
                    // input planes give 404 scans.
                    var nozzleCheckRuns = ((nozzleCheckStep / nozzleCheckInterval) * (cond.headPfOffset.Length + 1) + 1);
                    int wholePass = nozzleCheckRuns * job.inColorMode.Value;

                    int outBandEnd = 0;
                    bool passComplete = false;

                    int paperFeed = headFeedQuant;

                    int coveredLines = cond.totalNozzle;
                    int fedLines = 0;
                    // With the default step of 100 this is 9; it is passed to GetDrawArea to size
                    // the feed after the first scan.
                    int cycle = nozzleCheckStep / 11;


                    StatusReport(ReportStatus.Spool, 0);
                    Bitmap pattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, job.inColorMode.Value, 0, nozzleCheckStep, nozzleCheckWidth);

                    // The first pass feed is the comment-area height times moeResolution /
                    // nozzleResolution, while the header receives the raw height as its start
                    // feed.
                    paperFeed = NozzleCheckPattern.commentSpace.Height * (moeResolution / nozzleResolution);
                    writeOutHeader(fileWriter, pmCommand, new Size(headImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.inColorMode, NozzleCheckPattern.commentSpace.Height);
                    writeOutHeader(prnWriter, pmCommand, new Size(headImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.inColorMode, NozzleCheckPattern.commentSpace.Height);


                    // Each scan builds one plane per input colour and writes the same data to both
                    // streams.
                    for (int scanNum = 0; scanNum < wholePass && (passComplete == false); scanNum++)
                    {
                        if (showProgress) Console.Write((scanNum + 1).ToString() + "/" + wholePass.ToString() + "\r");
                        if (job.orgFileImageSize.Height > 0)
                            StatusReport(ReportStatus.Progress, scanNum * 99 / wholePass + 1);
                        else
                            StatusReport(ReportStatus.Progress, -1);
                        if (cancelTransform)
                            throw new TaskCanceledException();

                        var planeData = new List<List<byte[]>>();
                        for (int colorNum = 0; colorNum < job.inColorMode; colorNum++)
                        {
                            // Scan 0 sends the pattern on plane 0 and blank data (the true
                            // argument) on the other planes. Later scans build a fresh pattern for
                            // plane colorNum + 1, and for each plane where (colorNum + 1) % 4 is
                            // 2, plane colorNum / 4 * 4 + 3 is also drawn into it; colorNum 1, for
                            // example, gets plane 3 as well.
                            if (scanNum == 0 && colorNum == 0)
                                planeData.Add(NozzleCheckPattern.BitmapToArray(pattern));
                            else if (scanNum == 0)
                                planeData.Add(NozzleCheckPattern.BitmapToArray(pattern, true));
                            else
                            {
                                pattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, job.inColorMode.Value, colorNum + 1, nozzleCheckStep, nozzleCheckWidth);
                                if ((colorNum + 1) % 4 == 2)
                                    NozzleCheckPattern.DrawOnePlane(ref pattern, -1, 0, cond.totalNozzle, job.inColorMode.Value, colorNum / 4 * 4 + 3, nozzleCheckStep, nozzleCheckWidth);
                                planeData.Add(NozzleCheckPattern.BitmapToArray(pattern));
                            }
                        }
                        // The file copy gets the plain feed and the printer copy adds
                        // headFeedQuant when one-pass add is on; both receive the same plane data.
                        writePassHeader(fileWriter, scanNum, 0, paperFeed);
                        writePassHeader(prnWriter, scanNum, 0, paperFeed + headFeedQuant * onePassAddFlag);
                        writePlaneData(fileWriter, planeData);
                        writePlaneData(prnWriter, planeData);

                        // The feed after scan 0 is the font area height. After every block of
                        // nozzleCheckStep / nozzleCheckInterval scans it is the first head offset,
                        // otherwise the check interval. Each adds onePassAddFeed and is scaled by
                        // moeResolution / nozzleResolution; with the defaults the offset feed
                        // falls after scans 50, 100 and so on.
                        if (scanNum == 0)
                        {
                            paperFeed = (MonospacedBitmapFont_9.GetDrawArea(1, cycle).Height + onePassAddFeed) * (moeResolution / nozzleResolution);
                            outBandEnd += MonospacedBitmapFont_9.GetDrawArea(1, cycle).Height;
                            fedLines += MonospacedBitmapFont_9.GetDrawArea(1, cycle).Height;
                            coveredLines += MonospacedBitmapFont_9.GetDrawArea(1, cycle).Height;
                        }
                        else if ((scanNum % (nozzleCheckStep / nozzleCheckInterval) == 0) && (cond.headPfOffset.Length != 0))
                        {
                            paperFeed = (cond.headPfOffset[0] + onePassAddFeed) * (moeResolution / nozzleResolution);
                            outBandEnd += cond.headPfOffset[0];
                            fedLines += cond.headPfOffset[0];
                            coveredLines += cond.headPfOffset[0];
                        }
                        else
                        {
                            paperFeed = (nozzleCheckInterval + onePassAddFeed) * (moeResolution / nozzleResolution);
                            outBandEnd += nozzleCheckInterval;
                            fedLines += nozzleCheckInterval;
                            coveredLines += nozzleCheckInterval;
                        }
                    }

                    // outBandEnd becomes the covered height plus one and fedLines restarts at 0,
                    // so the blank passes below feed at least that many lines plus blankBand.
                    outBandEnd = coveredLines + 1;
                    int backFeed = 0;
                    int trailingPass = 0;
                    fedLines = 0;

                    outLog(LogLevel.Trace, "NozzleCheck Pattern complete ( " + wholePass + "Line)\r");


                    int progress = 0;
                    // Each blank pass feeds totalNozzle / 3 lines, for example 60 lines for 180
                    // nozzles. backFeed sums the negated feeds sent, starting with the last
                    // pattern feed, and becomes the final feed in writeFinalize.
                    while (fedLines < (outBandEnd + blankBand))
                    {
                        if (showProgress) Console.Write((progress + wholePass + 1).ToString() + "/" + wholePass.ToString() + "\r");
                        if (cancelTransform) throw new TaskCanceledException();

                        backFeed -= paperFeed;
                        var planeData = new List<List<byte[]>>();

                        // Twice as many blank planes are sent when twoMountCtrl is set.
                        for (int colorNum = 0; colorNum < job.inColorMode * (cond.twoMountCtrl ? 2 : 1); colorNum++)
                        {
                            planeData.Add(NozzleCheckPattern.BitmapToArray(pattern, true));              // Clear
                        }
                        writePassHeader(fileWriter, wholePass + trailingPass, 0, paperFeed);
                        writePassHeader(prnWriter, wholePass + trailingPass++, 0, paperFeed);
                        writePlaneData(fileWriter, planeData);
                        writePlaneData(prnWriter, planeData);
                        paperFeed = (cond.totalNozzle / 3) * (moeResolution / nozzleResolution);
                        fedLines += (cond.totalNozzle / 3);
                        coveredLines += (cond.totalNozzle / 3);
                    }
                    writeFinalize(fileWriter, paperFeed, backFeed);
                    writeFinalize(prnWriter, paperFeed, backFeed);

                    outLog(LogLevel.Trace, "TotalSend Pass : " + (wholePass + trailingPass) + "\r");
                    sw.Stop();
                    exitCode = (int)WpsErrorCode.WPS_ERROR_NONE;
                }
                catch (TimeoutException exp)
                {
                    outLog(LogLevel.Trace, "StartConversion TIMEOUT : " + exp.Message + "\r\n");
                    StatusReport(ReportStatus.Error, (int)WpsErrorCode.WPS_ERROR_TIMEOUT);

                    exitCode = (int)WpsErrorCode.WPS_ERROR_TIMEOUT;
                }
                catch (TaskCanceledException)
                {
                    // terminated by function
                    outLog(LogLevel.Trace, "StartConversion : terminate by function call\r\n");
                    exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION_BREAK;
                }
                catch (IOException exp)
                {
                    // terminated by something error on pipe
                    outLog(LogLevel.Trace, "StartConversion : terminate by abnormal pipe state\r\n" + exp.Message);
                    exitCode = (int)WpsErrorCode.WPS_ERROR_PIPE;
                }
                catch (Exception exp)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by exception:" + exp.Message + "\r\n");
                    exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION;
                }
            }
            catch
            {
                exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            }

            return exitCode;
        }

        // Function for output small PNZ data for Nozzle-check
        private static int StartNozzleCheck2(JobParameter job, PassDivCond cond, string pmAns, PipeStream prnStream, PipeStream fileStream, bool showProgress = false)
        {
            // Writes a compact nozzle check. For each pair of input planes (step 0, 2, 4 ...) it
            // sends 11 scans: scan 0 carries a base pattern, and scans 1 to 10 carry the pair's
            // first and second plane patterns, numbered on scan 1. The header is built exactly as
            // in StartNozzleCheck, and blank trailing passes follow only when blankBand is
            // positive.
            if (job.pmCommands.Length <= 0) return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            if (pmAns.Length <= 0) return (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            cancelTransform = false;

            string pmCommand = job.pmCommands.Substring(0, 8);
            if (job.modelID.Length > 0)
                pmCommand += "*ID" + job.modelID.Trim() + ";";
            pmCommand += "*CM8;@OC0,0,0,0;";
            pmCommand += PickPmCommand(pmAns, "*HS");

            string nzl = PickPmCommand(pmAns, "*HS");
            string[] nzls = nzl.Split(new char[] { ',' });
            nozzleResolution = int.Parse(nzls[1].Substring(0, nzls[1].Length - 1));

            pmCommand += PickPmCommand(pmAns, "@PG");
            pmCommand += PickPmCommand(pmAns, "*PC");
            pmCommand += "*IP1," + job.bitPerPix.ToString() + ";";
            if (job.dotFamily.HasValue)
                pmCommand += "*WF" + job.dotFamily.ToString() + ";";

            pmCommand += "*DN" + job.direction.ToString() + ";";
            pmCommand += cond.optionPm;
            if (pmCommand[pmCommand.Length - 1] != ';') pmCommand += ";";

            pmCommand += PickPmCommand(job.pmCommands, "*SF");
            pmCommand += "*FF0;";

            string blank = PickPmCommand(pmAns, "@BD");
            if (blank != "")
            {
                blank = blank.Trim(new char[] { ';' });
                blank = blank.Replace("@BD", "");
                blankBand = int.Parse(blank) * (nozzleResolution * cond.passPF) / moeResolution;
            }
            else blankBand = 0;

            // calculate wide head feed amount
            headFeedQuant = (cond.totalNozzle + onePassAddFeed) * (moeResolution / nozzleResolution);

            // COnversion
            Stopwatch sw;
            int exitCode;
            try
            {
                sw = new Stopwatch();
                sw.Start();
                var fileWriter = fileStream;
                var prnWriter = prnStream;

                try
                {
                    var headImageWidth = job.orgFileImageSize.Width > cond.paperWidth / job.bitPerPix.Value ? cond.paperWidth / job.bitPerPix.Value : job.orgFileImageSize.Width;


                    var nozzleCheckRuns = 11;
                    // 11 scans per pair of planes, for example 11 * 8 / 2 = 44 for eight planes.
                    int wholePass = nozzleCheckRuns * job.inColorMode.Value / 2;

                    int outBandEnd = 0;
                    bool passComplete = false;

                    int paperFeed = headFeedQuant;

                    int coveredLines = cond.totalNozzle;
                    int fedLines = 0;

                    StatusReport(ReportStatus.Spool, 0);
                    // The patterns are built once for a two-plane layout and reused for every
                    // pair: a base image, first and second plane images, numbered copies of those
                    // two, and a blank array.
                    Bitmap basePattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, 2, 0, nozzleCheckStep, nozzleCheckWidth);
                    var basePatternData = NozzleCheckPattern.BitmapToArray(basePattern);
                    Bitmap firstPlanePattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, 2, 1, nozzleCheckStep, nozzleCheckWidth);
                    var firstPlaneData = NozzleCheckPattern.BitmapToArray(firstPlanePattern);
                    Bitmap secondPlanePattern = NozzleCheckPattern.MakeImage(cond.totalNozzle, 2, 2, nozzleCheckStep, nozzleCheckWidth);
                    var secondPlaneData = NozzleCheckPattern.BitmapToArray(secondPlanePattern);

                    // DrawNumber changes the image passed by ref, so the unnumbered arrays are
                    // taken before these calls.
                    NozzleCheckPattern.DrawNumber(ref firstPlanePattern, 0, 0, cond.totalNozzle, nozzleCheckStep, nozzleCheckWidth);
                    var firstPlaneNumberedData = NozzleCheckPattern.BitmapToArray(firstPlanePattern);

                    NozzleCheckPattern.DrawNumber(ref secondPlanePattern, 0, 0, cond.totalNozzle, nozzleCheckStep, nozzleCheckWidth, 1);
                    var secondPlaneNumberedData = NozzleCheckPattern.BitmapToArray(secondPlanePattern);

                    // Converted with true, which yields the blank plane data used for unused
                    // planes.
                    var blankData = NozzleCheckPattern.BitmapToArray(firstPlanePattern, true);

                    paperFeed = NozzleCheckPattern.commentSpace.Height * nozzleResolution / moeResolution;
                    writeOutHeader(fileWriter, pmCommand, new Size(headImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.inColorMode, NozzleCheckPattern.commentSpace.Height);
                    writeOutHeader(prnWriter, pmCommand, new Size(headImageWidth, job.orgFileImageSize.Height), job.bitPerPix.Value, job.inColorMode, NozzleCheckPattern.commentSpace.Height);

                    // The first scan is sent without a feed command, except that the printer copy
                    // gets headFeedQuant when one-pass add is on.
                    paperFeed = 0;
                    for (int step = 0; step < job.inColorMode && (passComplete == false); step += 2)
                        for (int scanNum = 0; scanNum < nozzleCheckRuns && (passComplete == false); scanNum++)
                        {
                            if (showProgress) Console.Write((step * nozzleCheckRuns + scanNum + 1).ToString() + "/" + wholePass.ToString() + "\r");
                            if (job.orgFileImageSize.Height > 0)
                                StatusReport(ReportStatus.Progress, (step / 2 * nozzleCheckRuns + scanNum) * 99 / wholePass + 1);
                            else
                                StatusReport(ReportStatus.Progress, -1);
                            if (cancelTransform)
                                throw new TaskCanceledException();

                            {
                                var planeData = new List<List<byte[]>>();
                                for (int colorNum = 0; colorNum < job.inColorMode; colorNum++)
                                {
                                    if (scanNum == 0)
                                    {
                                        // colorNum % 4 == 0 picks the first plane of a group, and
                                        // the division check limits it to the group that holds
                                        // step.
                                        if ((colorNum % 4 == 0) && ((colorNum / 4) == (step / 4)))
                                            planeData.Add(basePatternData);
                                        else
                                            planeData.Add(blankData);
                                    }
                                    else
                                    {
                                        // On scans 1 to 10, plane step gets the first-plane
                                        // pattern and plane step + 1 the second, both numbered on
                                        // scan 1. The two further branches add a copy to the plane
                                        // with index 1 inside the same group of four; with step 2,
                                        // plane 1 receives the second-plane pattern together with
                                        // planes 2 and 3.
                                        if (colorNum == step)
                                            planeData.Add((scanNum == 1) ? firstPlaneNumberedData : firstPlaneData);
                                        else if ((step / 4 == colorNum / 4) && (((step + 1) % 4) == 0) && (((colorNum + 1) % 4) == 2))
                                            planeData.Add((scanNum == 1) ? firstPlaneNumberedData : firstPlaneData);
                                        else if (colorNum - 1 == step)
                                            planeData.Add((scanNum == 1) ? secondPlaneNumberedData : secondPlaneData);
                                        else if ((step / 4 == colorNum / 4) && (((step + 1 + 1) % 4) == 0) && ((colorNum + 1) % 4 == 2))
                                            planeData.Add((scanNum == 1) ? secondPlaneNumberedData : secondPlaneData);
                                        else
                                            planeData.Add(blankData);
                                    }
                                }
                                // Pass numbers continue across pairs as scanNum + step * 11 / 2,
                                // so step 2 numbers its scans from 11.
                                writePassHeader(fileWriter, scanNum + step * nozzleCheckRuns / 2, 0, paperFeed);
                                writePassHeader(prnWriter, scanNum + step * nozzleCheckRuns / 2, 0, paperFeed + headFeedQuant * onePassAddFlag);
                                writePlaneData(fileWriter, planeData);
                                writePlaneData(prnWriter, planeData);
                            }

                            // After the last scan of a pair, the feed is the comment-area height,
                            // plus the first head offset after the pair at step 2. After scan 0 it
                            // is the full nozzle count, otherwise the check interval.
                            // onePassAddFeed is added to everything except the head-offset part,
                            // and each amount is scaled by moeResolution / nozzleResolution.
                            if (scanNum == nozzleCheckRuns - 1)
                            {
                                paperFeed = (NozzleCheckPattern.commentSpace.Height + onePassAddFeed) * (moeResolution / nozzleResolution);
                                outBandEnd += NozzleCheckPattern.commentSpace.Height;
                                fedLines += NozzleCheckPattern.commentSpace.Height;
                                coveredLines += NozzleCheckPattern.commentSpace.Height;
                                if ((cond.headPfOffset.Length != 0) && (step == 2))
                                {
                                    paperFeed += cond.headPfOffset[0] * (moeResolution / nozzleResolution);
                                    outBandEnd += cond.headPfOffset[0];
                                    fedLines += cond.headPfOffset[0];
                                    coveredLines += cond.headPfOffset[0];
                                }
                            }
                            else if (scanNum == 0)
                            {
                                paperFeed = (cond.totalNozzle + onePassAddFeed) * (moeResolution / nozzleResolution);
                                outBandEnd += cond.totalNozzle;
                                fedLines += cond.totalNozzle;
                                coveredLines += cond.totalNozzle;
                            }
                            else
                            {
                                paperFeed = (nozzleCheckInterval + onePassAddFeed) * (moeResolution / nozzleResolution);
                                outBandEnd += nozzleCheckInterval;
                                fedLines += nozzleCheckInterval;
                                coveredLines += nozzleCheckInterval;
                            }

                        }

                    outBandEnd = coveredLines + 1;
                    int backFeed = 0;
                    int trailingPass = 0;

                    outLog(LogLevel.Trace, "NozzleCheck Pattern complete ( " + wholePass + "Line)\r");


                    int progress = 0;
                    // Skipped when blankBand is 0; the blank planes are cleared copies of the base
                    // pattern.
                    while (blankBand > 0 && fedLines < (outBandEnd + blankBand))
                    {
                        if (showProgress) Console.Write((progress + wholePass + 1).ToString() + "/" + wholePass.ToString() + "\r");
                        if (cancelTransform) throw new TaskCanceledException();

                        backFeed -= paperFeed;
                        var planeData = new List<List<byte[]>>();

                        for (int colorNum = 0; colorNum < job.inColorMode; colorNum++)
                        {
                            planeData.Add(NozzleCheckPattern.BitmapToArray(basePattern, true));                    // Clear
                        }
                        writePassHeader(fileWriter, wholePass + trailingPass, 0, paperFeed);
                        writePassHeader(prnWriter, wholePass + trailingPass++, 0, paperFeed);
                        writePlaneData(fileWriter, planeData);
                        writePlaneData(prnWriter, planeData);
                        paperFeed = (cond.totalNozzle / 3) * (moeResolution / nozzleResolution);
                        fedLines += (cond.totalNozzle / 3);
                        coveredLines += (cond.totalNozzle / 3);
                    }
                    writeFinalize(fileWriter, paperFeed, backFeed);
                    writeFinalize(prnWriter, paperFeed, backFeed);

                    outLog(LogLevel.Trace, "TotalSend Pass : " + (wholePass + trailingPass) + "\r");
                    sw.Stop();
                    exitCode = (int)WpsErrorCode.WPS_ERROR_NONE;
                }
                catch (TimeoutException exp)
                {
                    outLog(LogLevel.Trace, "StartConversion TIMEOUT : " + exp.Message + "\r\n");
                    StatusReport(ReportStatus.Error, (int)WpsErrorCode.WPS_ERROR_TIMEOUT);

                    exitCode = (int)WpsErrorCode.WPS_ERROR_TIMEOUT;
                }
                catch (TaskCanceledException)
                {
                    // terminated by function
                    outLog(LogLevel.Trace, "StartConversion : terminate by function call\r\n");
                    exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION_BREAK;
                }
                catch (IOException exp)
                {
                    // terminated by something error on pipe
                    outLog(LogLevel.Trace, "StartConversion : terminate by abnormal pipe state\r\n" + exp.Message);
                    exitCode = (int)WpsErrorCode.WPS_ERROR_PIPE;
                }
                catch (Exception exp)
                {
                    outLog(LogLevel.Trace, "StartConversion : terminate by exception:" + exp.Message + "\r\n");
                    exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION;
                }
            }
            catch
            {
                exitCode = (int)WpsErrorCode.WPS_ERROR_CONVERSION;
            }

            return exitCode;
        }


        /// <summary>
        /// Stream-writer counterpart of QueAttachData, with the same header checks and command
        /// parsing, but each copied row is written at parameter.BandByteWidth bytes and commands go
        /// straight to outWriter.
        /// </summary>
        private void writeAttachData(BinaryWriter outWriter, string attachFileName)
        {
            if (outWriter == null) return;
            if (attachFileName == null || attachFileName == "") return;
            if (!File.Exists(attachFileName)) return;

            using (var br = new BinaryReader(new FileStream(attachFileName, FileMode.Open), Encoding.ASCII))
            {
                string wcmd = "";
                while (wcmd.IndexOf("*FF") < 0 && br.BaseStream.Position < br.BaseStream.Length) wcmd += br.ReadChar();
                if (wcmd != "")
                    while (wcmd.LastIndexOf(";") != (wcmd.Length - 1) && br.BaseStream.Position < br.BaseStream.Length) wcmd += br.ReadChar();
                else
                    return;

                // WHEN BELOW 3 CASE, EXIT
                if (wcmd[0] != 7) return;
                if (wcmd.IndexOf("Sybelix_PM") < 0 && wcmd.IndexOf("PtMngCom") < 0) return;
                if (wcmd.IndexOf("*CM8;") < 0) return;
                byte[] newData = new byte[parameter.BandByteWidth];
                wcmd = "";
                while ((wcmd.IndexOf("\x1b*r0P") < 0) && (br.BaseStream.Position < br.BaseStream.Length)) wcmd += br.ReadChar();


                while ((br.BaseStream.Position < br.BaseStream.Length))
                {
                    // GET PM ANALYZE
                    wcmd = "";
                    do
                    {
                        wcmd += br.ReadChar();
                    }
                    while (wcmd.Last() < 0x41 || wcmd.Last() > 0x5a);
                    if (wcmd.Last() != 'V')
                    {
                        if (wcmd.StartsWith("\x1b*rC")) return;
                        outWriter.Write(Encoding.ASCII.GetBytes(wcmd));
                        continue;
                    }
                    if (wcmd.Substring(0, 3) != "\x1b*b")
                    {
                        continue;
                    }
                    int byteSize = int.Parse(wcmd.Substring(3, wcmd.Length - 4));
                    byte[] rowData = br.ReadBytes(byteSize);
                    Array.Copy(rowData, newData, Math.Min(byteSize, (int)parameter.BandByteWidth));
                    wcmd = String.Format("\x1b*b{0}V", parameter.BandByteWidth);
                    outWriter.Write(Encoding.ASCII.GetBytes(wcmd));
                    outWriter.Write(newData);

                }
            }
        }

        /// <summary>
        /// Writes the whole array in one call; every write* helper sends through here, so a pipe
        /// IOException reaches the catch in the calling Start* method.
        /// </summary>
        private static void PipeWriter(PipeStream outStream, byte[] data)
        {
            outStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Pipe-stream header for nozzle checks. Unlike QueOutHeader, it rounds the full row width
        /// up to 64 bits first and then divides by passCR, halved when expandPass is set; 1000 px
        /// at 1 bit rounds to 1024, which passCR 1 keeps. passDivConds must be set. An extra fixed
        /// feed command follows the pass-select sequence.
        /// </summary>
        private static void writeOutHeader(PipeStream outWriter, string pmCommands, Size imageSize, int bitPerPix, int? simpleColorMode, int feedDot)
        {
            if (outWriter == null) return;
            PipeWriter(outWriter, new byte[] { 0x07 });
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(pmCommands));

            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b%B0P"));                     // PJL Lang
            ulong bandBit = (ulong)(imageSize.Width * bitPerPix);
            bandBit = (bandBit % 64ul) > 0 ? (bandBit + 63) / 64 * 64 : bandBit;
            bandTotalBit = bandBit;

            string cmdString = "\x1b*r" + ((ulong)(imageSize.Width * bitPerPix)).ToString() + "S";
            if (imageSize.Height > 0) cmdString += "\x1b*r" + imageSize.Height.ToString() + "T";

            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));

            // passCR 4 with expandPass set, for example, gives a divisor of 2.
            int div = passDivConds.passCR / (passDivConds.expandPass ? 2 : 1);
            pathBandBit = bandBit / (ulong)div;
            cmdString = "\x1b*h" + (bandBit / (ulong)div).ToString() + "S";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));

            cmdString = "\x1b*r-" + simpleColorMode.ToString() + "U";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));

            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*r0P"));
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*h" + feedDot.ToString() + "F"));
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*p0P\x1B*p1Y"));
            PipeWriter(outWriter, Encoding.ASCII.GetBytes("\x1b*h4746P"));

        }
        /// <summary>
        /// Same pass header as QuePassHeader, but the feed is always sent as a single command and
        /// pass numbers start at 1, so scan 0 goes out as -1.
        /// </summary>
        private static void writePassHeader(PipeStream outWriter, int passNum, int offsetCR, int paperFeed = 0)
        {
            if (outWriter == null) return;
            string cmdString;
            if (paperFeed != 0)
            {
                cmdString = "\x1b*h" + paperFeed.ToString() + "P";
                PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
            }
            cmdString = "\x1b*p-" + (passNum % 130000 + 1).ToString() + "P";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1b*h" + offsetCR.ToString() + "I";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
        }

        /// <summary>
        /// Same plane selector sequence as QuePlaneHeader, written directly to the pipe.
        /// </summary>
        private static void writePlaneHeader(PipeStream outWriter, int planeNum)
        {
            if (outWriter == null) return;
            string cmdString = "\x1b*b0M";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1b*b" + planeNum.ToString() + "P";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1b*h0T";
            cmdString += "\x1b*h0B";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
        }
        /// <summary>
        /// Each row is sent with its own length, so rows may differ in width; an empty row gets
        /// only a zero-length command.
        /// </summary>
        private static void writeHeadBandImage(PipeStream outWriter, List<byte[]> bandData)
        {
            if (outWriter == null) return;
            foreach (byte[] bands in bandData)
            {
                prevDataWidth = bands.Length;
                string cmdString = "\x1b*b" + bands.Length.ToString() + "V";                   // nozzle Transfer
                PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
                if (bands.Length != 0) PipeWriter(outWriter, bands);
            }
        }

        /// <summary>
        /// Sends every plane in the list, numbered from 0, with no limit on the plane count.
        /// </summary>
        private static void writePlaneData(PipeStream outWriter, List<List<byte[]>> planeData)
        {
            if (outWriter == null) return;
            int colorPlane = 0;
            foreach (List<byte[]> band in planeData)
            {
                writePlaneHeader(outWriter, colorPlane++);
                writeHeadBandImage(outWriter, band);                                            // head all nozzle transfer
            }
        }

        /// <summary>
        /// Same closing sequence as QueFinalize, followed by a flush of the pipe instead of the end
        /// of a queue.
        /// </summary>
        private static void writeFinalize(PipeStream outWriter, int paperFeed = 0, int lastPassFeed = 0)
        {
            if (outWriter == null) return;
            string cmdString = "\x1b*h" + paperFeed.ToString() + "P";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));

            cmdString = "\x1b*h" + lastPassFeed.ToString() + "F";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));

            cmdString = "\x1b*rC";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
            cmdString = "\x1B" + "E";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cmdString));
            outWriter.Flush();
        }

        /// <summary>
        /// Writes the cancel command and flushes so it leaves at once.
        /// </summary>
        private static void writeCancel(PipeStream outWriter)
        {
            if (outWriter == null) return;

            string cancelCmd = "\x1B*E1E";
            PipeWriter(outWriter, Encoding.ASCII.GetBytes(cancelCmd));
            outWriter.Flush();
        }

        /// <summary>
        /// Connects to ipaddress:port, sends byteData and closes the socket, blocking on
        /// connectDone and sendDone, which the callbacks set on success and on failure. Any
        /// exception, such as an address that does not parse, is swallowed, and the shared
        /// response, reset to empty at entry, is returned. The events are static and shared by all
        /// client methods.
        /// </summary>
        public string StartClient(string ipaddress, int port, byte[] byteData)
        {
            response = String.Empty;
            connectDone.Reset();
            sendDone.Reset();
            receiveDone.Reset();

            // Connect to a remote device.  
            try
            {
                // Establish the remote endpoint for the socket.  
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipaddress), port);
                // Create a TCP/IP socket.  
                Socket client = new Socket(IPAddress.Parse(ipaddress).AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // Connect to the remote endpoint.  
                client.BeginConnect(remoteEP,
                    new AsyncCallback(ConnectCallback), client);
                connectDone.WaitOne();
                // Send data to the remote device.  
                client.BeginSend(byteData, 0, byteData.Length, 0,
                    new AsyncCallback(SendCallback), client);
                sendDone.WaitOne();

                // Release the socket.  
                client.Shutdown(SocketShutdown.Both);
                client.Close();

            }
            catch (Exception)
            {
            }
            return response;
        }

        /// <summary>
        /// Uses the same connect handshake as StartClient, then streams the file synchronously in
        /// chunks of the socket's send buffer size; a short final read sends only its len bytes.
        /// </summary>
        public string StartClientToSendFile(string ipaddress, int port, string fileName)
        {
            response = String.Empty;
            connectDone.Reset();
            sendDone.Reset();
            receiveDone.Reset();

            // Connect to a remote device.  
            try
            {
                // Establish the remote endpoint for the socket.  
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipaddress), port);
                // Create a TCP/IP socket.  
                Socket client = new Socket(IPAddress.Parse(ipaddress).AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // Connect to the remote endpoint.  
                client.BeginConnect(remoteEP,
                    new AsyncCallback(ConnectCallback), client);
                connectDone.WaitOne();
                // Send file data to the remote device.  
                using (BinaryReader fileReader = new BinaryReader(File.OpenRead(fileName)))
                {
                    byte[] sbuf = new byte[client.SendBufferSize];
                    while (fileReader.BaseStream.Position < fileReader.BaseStream.Length)
                    {
                        int len = fileReader.BaseStream.Read(sbuf, 0, sbuf.Length);
                        client.Send(sbuf, len, SocketFlags.None);
                    }
                }

                // Release the socket.  
                client.Shutdown(SocketShutdown.Both);
                client.Close();

            }
            catch (Exception)
            {
            }
            return response;
        }


        /// <summary>
        /// Opens a TcpClient and wraps its network stream for incremental writes with a 1200-second
        /// write timeout; returns null if the address does not parse or the connection fails. The
        /// writer is closed with EndClientForPartialData.
        /// </summary>
        public static BinaryWriter StartClientForPartialDataSend(string ipaddress, int port)
        {
            response = String.Empty;
            connectDone.Reset();
            sendDone.Reset();
            receiveDone.Reset();

            BinaryWriter outStream = null;
            // Connect to a remote device.  
            try
            {
                // Establish the remote endpoint for the socket.  
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ipaddress), port);
                // Create a TCP/IP socket.  
                TcpClient client = new TcpClient(remoteEP.Address.ToString(), remoteEP.Port);
                var socketStream = client.GetStream();
                socketStream.WriteTimeout = 1200000;           // 1200sec wait

                outStream = new BinaryWriter(socketStream);
            }
            catch (Exception)
            {
            }
            return outStream;
        }

        /// <summary>
        /// Sends sendData in slices no larger than the socket's send buffer until every byte is
        /// out; for example, 100000 bytes with an 8192-byte buffer take 13 calls. Errors are
        /// swallowed.
        /// </summary>
        public string SendClientForPartialData(Socket client, byte[] sendData)
        {
            response = String.Empty;

            try
            {
                int pos = 0;
                while (pos < sendData.Length)
                {
                    int slen = Math.Min(sendData.Length - pos, client.SendBufferSize);
                    client.Send(sendData, pos, slen, SocketFlags.None);
                    pos += slen;
                }
            }
            catch (Exception)
            {
            }
            return response;
        }

        /// <summary>
        /// Flush runs outside the try, so a flush failure reaches the caller, while a failure on
        /// close is ignored.
        /// </summary>
        public static string EndClientForPartialData(BinaryWriter binaryWriter)
        {
            binaryWriter.Flush();

            try
            {
                binaryWriter.Close();
            }
            catch (Exception)
            {
            }
            return response;
        }

        /// <summary>
        /// Completes the connect begun by StartClient or StartClientToSendFile and releases the
        /// waiting caller.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.  
                client.EndConnect(ar);

                // Signal that the connection has been made.  
                connectDone.Set();
            }
            catch (Exception)
            {
                // A failed connect also releases the waiting caller, whose send then fails.
                connectDone.Set();
            }
        }

        /// <summary>
        /// Completes the asynchronous send begun by StartClient.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                client.EndSend(ar);

                // Signal that all bytes have been sent.  
                sendDone.Set();
            }
            catch (Exception)
            {
                // A failed send also releases the waiting caller.
                sendDone.Set();
            }
        }
        /// <summary>
        /// Completes an asynchronous file send and signals sendDone when it succeeds.
        /// </summary>
        private static void SendFileCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                client.EndSendFile(ar);

                // Signal that all bytes have been sent.  
                sendDone.Set();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Re-arms BeginReceive with the same state until a zero-byte read shows the peer has
        /// closed; only then is the collected text stored, and only when it is longer than one
        /// character.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket   
                // from the asynchronous state object.  
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                // Read data from the remote device.  
                int bytesRead = client.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // There might be more data, so store the data received so far.  
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    // All the data has arrived; put it in response.  
                    if (state.sb.Length > 1)
                    {
                        response = state.sb.ToString();
                    }
                    // Signal that all bytes have been received.  
                    receiveDone.Set();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Splits the message on any line break, drops empty lines and passes each remaining line
        /// to the log callback separately; without a callback the message is discarded.
        /// </summary>
        public static unsafe void outLog(LogLevel logLevel, string logString)
        {
            var lines = logString.Split(new String[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (pWriteLog != null)
            {
                foreach (var line in lines)
                {
                    // Each line is passed as UTF-16 bytes ending in a NUL; the pointer is valid
                    // only during the callback, since the buffer is pinned only inside the fixed
                    // block.
                    byte[] buf = Encoding.Unicode.GetBytes(line + "\0");
                    fixed (byte* p = buf)
                    {
                        pWriteLog((int)logLevel, (IntPtr)p);
                    }
                }
            }

        }

        // kind    1: Progress
        //         3: Error
        public enum ReportStatus { Progress = 1, Status = 2, Error = 3, Spool = 4 }
        /// <summary>
        /// Only Progress and Spool reports reach the callback; Status and Error are dropped here,
        /// so state changes and errors reach the caller only through return values and the log.
        /// </summary>
        public static void StatusReport(ReportStatus status, int statusValue)
        {
            if (pStatusReportCallBack != null && status != ReportStatus.Status && status != ReportStatus.Error)
                pStatusReportCallBack((int)status, statusValue);
        }

        /// <summary>
        /// Keeps one pinned result buffer alive: the previous one is unpinned first, so a pointer
        /// returned by WpsJobSettings, WpsJobSettingsExe or WpsNozzleCheckSetting stays valid only
        /// until the next of those calls.
        /// </summary>
        private static IntPtr PinResultBuffer(byte[] data)
        {
            if (resultHandle.IsAllocated) resultHandle.Free();
            resultHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            return resultHandle.AddrOfPinnedObject();
        }

        ////////////////////////////////////////////////////////
        // Interface functions
        ////////////////////////////////////////////////////////
        public static int WpsInitialSettings(
            IntPtr settingDirectory,
            WriteLog writeLog,
            StatusReportCallBack func)
        {
            // Stores both callbacks and the settings directory, and moves to READY when the
            // directory exists; otherwise it returns WPS_ERROR_INITIALIZE and leaves the state as
            // it was. The path is read with PtrToStringAuto, whose encoding depends on the
            // platform.
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;

            pWriteLog = writeLog;
            pStatusReportCallBack = func;

            baseDirectory = "";
            baseDirectory = Marshal.PtrToStringAuto(settingDirectory);
            string logStr = String.Format(
                    "{0}:Base={1},Log={2},Status={3}",
                    MethodBase.GetCurrentMethod().Name,
                    baseDirectory,
                    writeLog == null ? "Disable" : "Enable",
                    func == null ? "Disable" : "Enable"
                );
            outLog(LogLevel.Critical, logStr);

            // Set base setting dirctory
            if (Directory.Exists(baseDirectory) == false)
            {
                exitCode = WpsErrorCode.WPS_ERROR_INITIALIZE;
            }
            else
            {
                stateTrans = WpsStatusCode.WPS_STATUS_READY;
                StatusReport(ReportStatus.Status, (int)stateTrans);
            }
            return (int)exitCode;
        }
        /// <summary>
        /// DLL entry: settings are read only from printerName.ZIP.
        /// </summary>
        public static IntPtr WpsJobSettings(IntPtr modelName, IntPtr jobHeader, IntPtr VJdefault, int length)
        {
            return JobSettings(modelName, jobHeader, VJdefault, length, true);
        }

        /// <summary>
        /// Executable entry: printerName.WPS is preferred, with the ZIP file as fallback.
        /// </summary>
        public static IntPtr WpsJobSettingsExe(IntPtr modelName, IntPtr jobHeader, IntPtr VJdefault, int length)
        {
            return JobSettings(modelName, jobHeader, VJdefault, length, false);
        }

        /// <summary>
        /// Accepted only in PMCOM state, reached after a successful settings call; otherwise it
        /// returns -3. Options are space-separated name=value tokens that replace all earlier
        /// options in arguments and are applied by SetOptionParameter.
        /// </summary>
        public static int WpsOptionSettings(
            IntPtr options)
        {

            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);

            if (stateTrans != WpsStatusCode.WPS_STATUS_PMCOM)
            {
                return -3;
            }
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;

            string strOptions = Marshal.PtrToStringAuto(options);
            string[] args = strOptions.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            checkCommandOptions(args, ref arguments);

            string logStr = String.Format(
                    "{0}:Options={1}",
                    MethodBase.GetCurrentMethod().Name,
                    strOptions
                );
            outLog(LogLevel.Trace, logStr);

            exitCode = SetOptionParameter();
            return (int)exitCode;
        }
        /// <summary>
        /// Applies parsed options to parameter, headBlock and physicalHead, which must already
        /// exist. An invalid plane or layer selection returns WPS_ERROR_OPTION at once, leaving the
        /// entries parsed before it in the list. Layer offset errors set the code but processing
        /// continues with --edgeProcess.
        /// </summary>
        public static WpsErrorCode SetOptionParameter()
        {
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;
            if (arguments.ContainsKey("--planeSelection") && arguments["--planeSelection"] != "")
            {
                string[] strs = arguments["--planeSelection"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                parameter.planeSelection.Clear();
                foreach (string str in strs)
                {
                    int res = -1;
                    if (int.TryParse(str, out res))
                    {
                        parameter.planeSelection.Add(res);
                    }
                    else
                    {
                        outLog(LogLevel.Critical, "Invalid plane Selection.");
                        exitCode = WpsErrorCode.WPS_ERROR_OPTION;
                        break;
                    }
                }
                if (exitCode != WpsErrorCode.WPS_ERROR_NONE)
                    return exitCode;
            }
            // --onePass sets the extra nozzle lines added to the head-height feed when one-pass
            // add is on; a non-numeric value gives 0.
            if (arguments.ContainsKey("--onePass") && !int.TryParse(arguments["--onePass"], out onePassAddFeed))
                onePassAddFeed = 0;

            if (arguments.ContainsKey("--layerSelection") && arguments["--layerSelection"] != "")
            {
                string[] strs = arguments["--layerSelection"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                parameter.layerSelection.Clear();
                foreach (string str in strs)
                {
                    int res = -1;
                    if (int.TryParse(str, out res))
                    {
                        // Only positive layer numbers are kept; 0 and negative numbers are skipped
                        // silently.
                        if (res > 0)
                            parameter.layerSelection.Add(res);
                    }
                    else
                    {
                        outLog(LogLevel.Critical, "Invalid layer Selection.");
                        exitCode = WpsErrorCode.WPS_ERROR_OPTION;
                        break;
                    }
                }
                if (exitCode != WpsErrorCode.WPS_ERROR_NONE)
                    return exitCode;
            }
            bool layerOffsetSucceeded = true;
            if (arguments.ContainsKey("--layerOffset") && arguments["--layerOffset"] != "")
            {
                // --layerOffset takes groups such as (1,10,-5)(2,0,3). Splitting on ')' gives
                // "(1,10,-5" and "(2,0,3", and splitting each on '(' and ',' gives the layer, x
                // and y. A group without exactly three integers stops parsing with
                // WPS_ERROR_OPTION.
                string[] strs = arguments["--layerOffset"].Split(new string[] { ")" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string entry in strs)
                {

                    string[] fields = entry.Split(new char[] { '(', ',' }, StringSplitOptions.RemoveEmptyEntries);

                    int layer = 0;
                    int offsetX = 0;
                    int offsetY = 0;
                    if (fields.Length == 3)
                    {
                        if (int.TryParse(fields[0], out layer) &&
                            int.TryParse(fields[1], out offsetX) &&
                            int.TryParse(fields[2], out offsetY))
                        {
                            // A layer that the head block rejects does not stop the remaining
                            // groups, but it fails the whole option afterwards.
                            layerOffsetSucceeded &= headBlock.SetLayerOffset(layer, new Point(offsetX, offsetY));
                        }
                        else
                        {
                            outLog(LogLevel.Critical, "Invalid layer Offset.[" + entry + "]");
                            exitCode = WpsErrorCode.WPS_ERROR_OPTION;
                            break;
                        }
                    }
                    else
                    {
                        outLog(LogLevel.Critical, "Invalid layer Offset.[" + entry + "]");
                        exitCode = WpsErrorCode.WPS_ERROR_OPTION;
                        break;
                    }


                }
                if (!layerOffsetSucceeded)
                {
                    outLog(LogLevel.Critical, "Invalid layer Offset.[" + arguments["--layerOffset"] + "]");
                    exitCode = WpsErrorCode.WPS_ERROR_OPTION;
                }
            }

            // --edgeProcess takes first,last. A first field other than empty or 0 positions the
            // head at the end line of the virtual head with the lowest start nozzle; a second such
            // field uses the highest virtual head location.
            if (arguments.ContainsKey("--edgeProcess") && arguments["--edgeProcess"] != "")
            {
                string[] edges = arguments["--edgeProcess"].Split(new string[] { "," }, StringSplitOptions.None);
                if (edges.Length > 0)
                {
                    if (edges[0] != "" && edges[0] != "0")
                    {
                        int minPos = int.MaxValue;
                        VirtualHead head = null;
                        foreach (var vHead in headBlock.virtualHeads)
                        {
                            if (minPos > vHead.startNozzle)
                            {
                                minPos = vHead.startNozzle;
                                head = vHead;
                            }
                        }
                        if (head != null)
                        {
                            // For example, Location 0, numNozzle 180 and passPf 2 give (0 + 179) *
                            // 2 - 1 = 357.
                            int headLine = (head.Location + head.numNozzle - 1) * (headBlock.passCond.passPf) - 1;
                            physicalHead.SetHeadPosition(headLine);
                        }
                    }
                    if (edges.Length > 1 && edges[1] != "" && edges[1] != "0")
                    {
                        // Starts at 0, so when every location is 0 or below the position passed on
                        // is 0.
                        int maxPos = 0;
                        foreach (var vHead in headBlock.virtualHeads)
                        {
                            if (maxPos < vHead.Location)
                            {
                                maxPos = vHead.Location;
                            }
                        }
                        physicalHead.SetLastHeadPosition(maxPos);
                    }
                }
            }

            return exitCode;
        }
        /// <summary>
        /// Runs a full conversion: it checks the printer answer against the head, applies nozzle
        /// correction, connects the input pipe and then the output pipe, converts, and closes both
        /// pipes. It needs an earlier successful job settings call. The state returns to READY
        /// after the pipe stage, whether or not conversion succeeded.
        /// </summary>
        public static int WpsConversionStart(IntPtr PMans, int length, IntPtr inPipeName, IntPtr outPipeName)
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);

            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;

            if (passRearrangementCondition == null || physicalHead == null)
            {
                // NO SELECTED PASS CONDIOTION RECIEVED
                stateTrans = WpsStatusCode.WPS_STATUS_READY;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                outLog(
                            LogLevel.Critical,
                            "Error Terminate form " + MethodBase.GetCurrentMethod().Name
                            );
                return (int)WpsErrorCode.WPS_ERROR_NOPQ;

            }
            string inputPmAns;
            inputPmAns = IntPtr2String(PMans, length);

            // Also stores the @PG print width in headBlock.printWidth, which StartConversion uses
            // to cap the row width.
            if ((exitCode = checkPmAns(inputPmAns, ref physicalHead, ref headBlock)) != WpsErrorCode.WPS_ERROR_NONE)
            {
                outLog(
                            LogLevel.Critical,
                            "Error Terminate form " + MethodBase.GetCurrentMethod().Name + "[checkPmAns]"
                            );
                return (int)exitCode;
            }

            string ngNozzles = "";
            if (arguments.ContainsKey("--ngNozzle") && arguments["--ngNozzle"] != "")
                ngNozzles = arguments["--ngNozzle"];

            // --ngNozzle is passed as text to NozzleCorrection; a failure returns WPS_ERROR_EFFECT
            // before any pipe is opened.
            if ((headBlock.NozzleCorrection(physicalHead, ngNozzles)) == false)
                return (int)WpsErrorCode.WPS_ERROR_EFFECT;

            // Pipe names arrive as UTF-16 strings of the form \\server\pipe\name; OpenPipe uses
            // the first and third parts.
            string inPipeString = Marshal.PtrToStringUni(inPipeName);
            string outPipeString = Marshal.PtrToStringUni(outPipeName);
            exitCode = OpenPipe(inPipeString, false);
            if (exitCode == WpsErrorCode.WPS_ERROR_NONE)
            {
                exitCode = OpenPipe(outPipeString, true);
                if (exitCode == WpsErrorCode.WPS_ERROR_NONE)
                {
                    // Created only after both pipes connect, because it reads from inStream, which
                    // OpenPipe sets; the head block supplies the line counts and plane shift it is
                    // given.
                    rtlFile = new InBandManager2(
                        inStream,
                        headBlock.reqTotalLine,
                        headBlock.reqAdditionalLineStart,
                        headBlock.reqAdditionalLineTop,
                        headBlock.passCond.passCr,
                        headBlock.inPlaneShift
                        );
                    stateTrans = WpsStatusCode.WPS_STATUS_CONVERSION;
                    StatusReport(ReportStatus.Status, (int)stateTrans);
                    var outWriter = new BinaryWriter(outPipe);
                    exitCode = (WpsErrorCode)(StartConversion(parameter, inputPmAns, rtlFile, outWriter));
                    // The input pipe is always closed here, while the output pipe is flushed only
                    // while it is still connected.
                    inPipe.Close();
                    if (outPipe.IsConnected)
                        outPipe.Flush();
                    outPipe.Close();
                }
            }
            stateTrans = WpsStatusCode.WPS_STATUS_READY;
            StatusReport(ReportStatus.Status, (int)stateTrans);
            outLog(
                        LogLevel.Critical,
                        "Terminate form " + MethodBase.GetCurrentMethod().Name
                        );
            return (int)exitCode;
        }

        /// <summary>
        /// Only sets a flag. A running conversion sees it at its next check and returns
        /// WPS_ERROR_CONVERSION_BREAK; outside CONVERSION state the call changes nothing but still
        /// returns success.
        /// </summary>
        public static int WpsConversionTerminate()
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);

            // TERMINATE CONVERSION BY FUNCTION CALL   
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;
            if (stateTrans == WpsStatusCode.WPS_STATUS_CONVERSION)
                cancelTransform = true;
            return (int)exitCode;
        }

        /// <summary>
        /// Accepted in PMCOM or CONVERSION state; any non-zero mode adds the head-height feed to
        /// every later pass, and 0 removes it.
        /// </summary>
        public static int WpsOnePassAdd(int mode)
        {
            outLog(LogLevel.Trace, MethodBase.GetCurrentMethod().Name);

            // ENABLE ONE PASS ADD
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;
            if (stateTrans == WpsStatusCode.WPS_STATUS_CONVERSION || stateTrans == WpsStatusCode.WPS_STATUS_PMCOM)
                onePassAddFlag = mode != 0 ? 1 : 0;
            return (int)exitCode;
        }

        /// <summary>
        /// Only logs and returns success; it releases no pipes, handles or settings.
        /// </summary>
        public static int WpsFinish()
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;
            return (int)exitCode;
        }


        public static IntPtr WpsNozzleCheckSetting(
            IntPtr modelName,
            IntPtr basePmCommands,
            IntPtr VJdefault,
            int length)
        {

            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);

            IntPtr ptrRes = IntPtr.Zero;
            string logStr = "";
            string pmcommandStr = "";
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_CONFIGFILE;
            if (modelName == IntPtr.Zero || basePmCommands == IntPtr.Zero)
            {
                printerName = "";
                logStr = String.Format(
                        "{0}:Invalid Argument(s)",
                        MethodBase.GetCurrentMethod().Name
                    );
            }
            else
            {
                printerName = Marshal.PtrToStringAuto(modelName);
                pmcommandStr = Marshal.PtrToStringAuto(basePmCommands);
                // Copies at most 256 bytes, bounded by the string length, into the shared header
                // buffer that JobParameter parses.
                Marshal.Copy(basePmCommands, orgFileHeader, 0, Math.Min(pmcommandStr.Length, orgFileHeader.Length));

                logStr = String.Format(
                        "{0}:Printer={1},VJdefault={2}",
                        MethodBase.GetCurrentMethod().Name,
                        printerName,
                        vjDefault
                    );
                outLog(LogLevel.Trace, logStr);


                parameter = new JobParameter(orgFileHeader);

                if (parameter.printQuality == "")
                {
                    logStr = String.Format(
                            "{0}:Job parameter creation failed",
                            MethodBase.GetCurrentMethod().Name
                        );
                }
                else
                {
                    exitCode = preparePassDivCond(parameter, ref passDivConds);
                    if (exitCode != WpsErrorCode.WPS_ERROR_NONE)
                    {
                        logStr = String.Format(
                                "{0}:pass div cond creation failed",
                                MethodBase.GetCurrentMethod().Name
                                );
                    }
                    else
                    {
                        if (VJdefault != IntPtr.Zero && length > 0)
                        {
                            vjDefault = IntPtr2String(VJdefault, length);
                            logStr = String.Format(
                                    "{0}:Printer={1},VJdefault={2}",
                                    MethodBase.GetCurrentMethod().Name,
                                    printerName,
                                    vjDefault
                                );
                            outLog(LogLevel.Trace, logStr);
                            string devCol = PickPmCommand(vjDefault, "@CL-");
                            if (devCol != "")
                            {
                                devCol = devCol.Replace(";", "");
                                devCol = devCol.Replace("@CL-", "");
                                int deviceColorMode;
                                // For example, @CL-6; leaves 6, which replaces colorMode only when
                                // larger; inColorMode doubles it under twoMountCtrl.
                                if (devCol.Length > 0 && int.TryParse(devCol, out deviceColorMode))
                                {
                                    // Only increase color mode
                                    if (parameter.colorMode < deviceColorMode)
                                    {
                                        parameter.colorMode = deviceColorMode;
                                        parameter.inColorMode = deviceColorMode * (passDivConds.twoMountCtrl ? 2 : 1);
                                    }
                                }
                            }
                        }

                        // The pattern size depends on the final inColorMode, so it is computed
                        // after the @CL- adjustment.
                        parameter.orgFileImageSize = NozzleCheckPattern.GetPattern2Size(passDivConds, parameter.inColorMode.Value, nozzleCheckStep, nozzleCheckWidth);
                        parameter.bitPerPix = 1;
                        onePassAddFlag = 0;
                        passDivConds.efNum = parameter.efParam;
                        stateTrans = WpsStatusCode.WPS_STATUS_CONFIGFILE;


                        // No pass count is passed, so the default 0 inserts *TP0;.
                        pmcommandStr = MakePMcomString(parameter, new PassRearrangementCondition(passDivConds));
                        StatusReport(ReportStatus.Status, (int)stateTrans);
                    }
                }
            }
            if (pmcommandStr != "") pmcommandStr = "\x07" + pmcommandStr;
            byte[] strBytes = Encoding.ASCII.GetBytes(pmcommandStr + "\x00");

            if (exitCode != WpsErrorCode.WPS_ERROR_NONE)
            {
                outLog(LogLevel.Trace, logStr);
                StatusReport(ReportStatus.Error, (int)exitCode);
            }

            ptrRes = PinResultBuffer(strBytes);
            if (exitCode == WpsErrorCode.WPS_ERROR_NONE)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_PMCOM;
                StatusReport(ReportStatus.Status, (int)stateTrans);
            }
            return ptrRes;
        }

        /// <summary>
        /// Sends the compact nozzle check to an output pipe. physicalHead and headBlock are
        /// assigned only by JobSettings, so a successful WpsJobSettings or WpsJobSettingsExe call
        /// must precede this one. The pass counts of the shared condition are forced to 1 before
        /// the printer answer is checked.
        /// </summary>
        public static int WpsOutNozzleCheckPattern(
            IntPtr PMans,
            int length,
            IntPtr outPipeName)

        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);

            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;

            if (passDivConds == null || physicalHead == null)
            {
                // No Printer Configuration / Option SET
                stateTrans = WpsStatusCode.WPS_STATUS_READY;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                outLog(
                            LogLevel.Critical,
                            "Error Terminate form " + MethodBase.GetCurrentMethod().Name
                            );
                return (int)WpsErrorCode.WPS_ERROR_NOPQ;

            }
            string inputPmAns;
            inputPmAns = IntPtr2String(PMans, length);
            passDivConds.passCR = 1;
            passDivConds.passPF = 1;

            if ((exitCode = checkPmAns(inputPmAns, ref physicalHead, ref headBlock)) != WpsErrorCode.WPS_ERROR_NONE)
                return (int)exitCode;

            // This pipe name is read with PtrToStringAuto, while WpsConversionStart reads its pipe
            // names as UTF-16.
            string outPipeString = Marshal.PtrToStringAuto(outPipeName);
            exitCode = OpenPipe(outPipeString, true);
            if (exitCode == WpsErrorCode.WPS_ERROR_NONE)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_CONVERSION;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                // A null file stream turns every file-side write into a no-op, so only the printer
                // copy is produced.
                exitCode = (WpsErrorCode)(StartNozzleCheck2(parameter, passDivConds, inputPmAns, outPipe, null));
                outPipe.Close();
            }
            return (int)exitCode;
        }

        ////////////////////////////////////////////////////////
        // Conversion inner under functions
        ////////////////////////////////////////////////////////

        // Command Line Options     0: No Option , 1: Option County<0(Not have), 2: Option County>0(Have)
        private static int checkCommandOptions(string[] args, ref Dictionary<string, string> commandOptions)
        {
            // Not Started
            int valOptions = -2;

            // Parses name=value tokens into commandOptions, keeping only names listed in
            // allOptions. A repeated name overwrites the earlier value, and a bare name stores an
            // empty string. A token with more than one '=' returns -2 at once. Otherwise each new
            // name lowers valOptions from -2, and with no and/or groups defined the sign is
            // flipped: three distinct options give -5, returned as 5.
            commandOptions.Clear();

            /**** Complicated option ****/
            List<string> andOptions = new List<string>();
            List<string[]> orOptions = new List<string[]>();
            List<string> allOptions = new List<string>(){ "--model", "--settings-file", "--progress-lines", Abort, "--ngNozzle",
                                        OutFile, "--onePass", PmAns, "--planeSelection", "--layerSelection", "--layerOffset", "--edgeProcess"};

            // SET Options
            for (int i = 0; i < args.Length; i++)
            {
                // Splitting on '=' means a value that itself contains '=' rejects the whole option
                // string.
                string[] strOptions = args[i].Split('=');
                if (strOptions.Length > 2)
                    return valOptions;

                if (!commandOptions.ContainsKey(strOptions[0]) && allOptions.Contains(strOptions[0]))
                {
                    if (andOptions.Contains(strOptions[0]))
                        andOptions.Remove(strOptions[0]);
                    if (strOptions.Length > 1)
                        commandOptions.Add(strOptions[0], strOptions[1]);
                    else
                        commandOptions.Add(strOptions[0], "");

                    valOptions--;
                }
                else if (commandOptions.ContainsKey(strOptions[0]) && allOptions.Contains(strOptions[0]))
                {
                    commandOptions[strOptions[0]] = (strOptions.Length > 1) ? strOptions[1] : "";
                }
            }
            if (andOptions.Count == 0 && orOptions.Count == 0)
                // all command options disvied to additinal options
                valOptions *= -1;
            else
            {
                int count = 0;
                int sum = 1;
                foreach (string[] ops in orOptions)
                {
                    count = 0;
                    foreach (string op in ops)
                        if (!andOptions.Contains(op))
                            count++;
                    sum *= count;
                }
                if (sum == 1)
                    // lack arument 
                    valOptions *= -1;
            }


            return valOptions;
        }

        // select pass condition from user selection
        private static WpsErrorCode preparePassDivCond(JobParameter job, ref PassDivCond passDiv)
        {
            // API creation error : do not create file
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;
            // Loads the pass division conditions from printerName.ZIP and takes the first whose pq
            // equals the job's print quality. A missing file returns WPS_ERROR_CONFIGFILE, no
            // match returns WPS_ERROR_NOPQ, and a load failure returns WPS_ERROR_CONFIGFILE.
            string baseSettingFile = Path.Combine(baseDirectory, printerName + ".ZIP");

            if (File.Exists(baseSettingFile) == false)
            {
                outLog(LogLevel.Trace, "No Setting File Found. " + baseSettingFile);
                return WpsErrorCode.WPS_ERROR_CONFIGFILE;
            }

            try
            {
                var xmlPassDivConds = PassDivCondXml.LoadFromZipFile(baseSettingFile);
                passDiv = null;

                for (int i = 0; i < xmlPassDivConds.Length; i++)
                    if (job.printQuality == xmlPassDivConds[i].pq)
                    {
                        passDiv = xmlPassDivConds[i].toPassDivCond();
                        break;
                    }
                if (passDiv == null)
                {
                    outLog(LogLevel.Trace, "No suitable PQ Found. PQ[" + job.printQuality + "]  Printer[" + printerName + "]");
                    return WpsErrorCode.WPS_ERROR_NOPQ;
                }
            }
            catch
            {
                exitCode = WpsErrorCode.WPS_ERROR_CONFIGFILE;
            }
            return exitCode;
        }

        private static IntPtr JobSettings(IntPtr modelName, IntPtr jobHeader, IntPtr VJdefault, int length, bool onlyZipSetting = true)
        {
            outLog(LogLevel.Critical, MethodBase.GetCurrentMethod().Name);

            IntPtr ptrRes = IntPtr.Zero;
            string logStr = "";
            string pmcommandStr = "";
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_CONFIGFILE;

            isOnlyZipFile = onlyZipSetting;
            if (modelName == IntPtr.Zero || jobHeader == IntPtr.Zero)
            {
                printerName = "";
                logStr = String.Format(
                        "{0}:Invalid Argument(s)",
                        MethodBase.GetCurrentMethod().Name
                    );
            }
            else
            {
                printerName = Marshal.PtrToStringAuto(modelName);
                // Always copies 256 bytes, so the caller's header must be at least that long.
                Marshal.Copy(jobHeader, orgFileHeader, 0, orgFileHeader.Length);


                logStr = String.Format(
                        "{0}:Printer={1}",
                        MethodBase.GetCurrentMethod().Name,
                        printerName
                    );
                outLog(LogLevel.Trace, logStr);


                parameter = new JobParameter(orgFileHeader);

                if (parameter.printQuality == "")
                {
                    logStr = String.Format(
                            "{0}:Job parameter creation failed. (JobHeader)",
                            MethodBase.GetCurrentMethod().Name
                        );
                }
                else
                {
                    if (VJdefault != IntPtr.Zero && length > 0)
                    {
                        vjDefault = IntPtr2String(VJdefault, length);
                        logStr = String.Format(
                                "{0}:Printer={1},VJdefault={2}",
                                MethodBase.GetCurrentMethod().Name,
                                printerName,
                                vjDefault
                            );
                        outLog(LogLevel.Trace, logStr);
                        string devCol = PickPmCommand(vjDefault, "@CL-");
                        if (devCol != "")
                        {
                            devCol = devCol.Replace(";", "");
                            devCol = devCol.Replace("@CL-", "");
                            if (devCol.Length > 0)
                            {
                                int deviceColorMode;
                                if (int.TryParse(devCol, out deviceColorMode))
                                    printerColorMode = deviceColorMode;
                                else
                                    printerColorMode = 4;
                            }
                        }
                    }
                    exitCode = preparePassRearrangeCond(parameter, ref physicalHead, ref passRearrangementCondition, 0, !onlyZipSetting);
                    if (exitCode != WpsErrorCode.WPS_ERROR_NONE)
                    {
                        logStr = String.Format(
                                "{0}:pass div cond creation failed",
                                MethodBase.GetCurrentMethod().Name
                                );
                    }
                    else
                    {
                        onePassAddFlag = 0;
                        nozzleResolution = physicalHead.resolution;
                        // Default feed resolution: 7200 when the nozzle resolution is a multiple
                        // of 100, such as 600, otherwise 8640, for example for 360.
                        moeResolution = (nozzleResolution % 100 == 0) ? 7200 : 8640;
                        // @PX<moe>,<nozzle>; overrides both; for example, @PX7200,600; sets 7200
                        // and 600.
                        var resolutions = PickPmCommand(vjDefault, "@PX");
                        if (resolutions != "")
                        {
                            resolutions = resolutions.Trim(new char[] { ';' });
                            resolutions = resolutions.Replace("@PX", "");
                            string[] rh = resolutions.Split(new char[] { ',' });
                            if (rh.Length > 1)
                            {
                                moeResolution = int.Parse(rh[0]);
                                nozzleResolution = int.Parse(rh[1]);
                            }
                        }
                        var blank = PickPmCommand(vjDefault, "@BD");
                        if (blank != "")
                        {
                            blank = blank.Trim(new char[] { ';' });
                            blank = blank.Replace("@BD", "");
                            // Blank band from the device default, scaled like the printer answer's
                            // @BD, which replaces it at conversion when present.
                            blankBand = int.Parse(blank) * (passRearrangementCondition.passPf * nozzleResolution) / moeResolution;
                        }

                        if (exitCode != WpsErrorCode.WPS_ERROR_NONE)
                        {
                            outLog(LogLevel.Trace, logStr);
                            StatusReport(ReportStatus.Error, (int)exitCode);
                        }
                        else
                        {
                            // The head block needs at least one virtual head; otherwise
                            // WPS_ERROR_EFFECT is reported.
                            headBlock = new HeadBlock(passRearrangementCondition, parameter, physicalHead, baseDirectory, printerName);
                            if (headBlock == null)
                                exitCode = WpsErrorCode.WPS_ERROR_EFFECT;
                            if (headBlock.virtualHeads == null)
                                exitCode = WpsErrorCode.WPS_ERROR_EFFECT;
                            else if (headBlock.virtualHeads.Count == 0)
                                exitCode = WpsErrorCode.WPS_ERROR_EFFECT;

                            if (exitCode != WpsErrorCode.WPS_ERROR_NONE)
                            {
                                outLog(LogLevel.Trace, logStr);
                                StatusReport(ReportStatus.Error, (int)exitCode);
                            }
                            else
                            {
                                stateTrans = WpsStatusCode.WPS_STATUS_CONFIGFILE;

                                // The estimated pass count for the source height is inserted as
                                // *TP.
                                pmcommandStr = MakePMcomString(parameter, passRearrangementCondition, headBlock.EstimateWholePass(parameter.orgFileImageSize.Height));
                                StatusReport(ReportStatus.Status, (int)stateTrans);
                                if (pmcommandStr != "") pmcommandStr = "\x07" + pmcommandStr;
                                byte[] strBytes = Encoding.ASCII.GetBytes(pmcommandStr + "\x00");
                                // Restores the original header's *FN command: it is located in
                                // both buffers, and when both ';'-terminated spans have equal
                                // length the original bytes are copied over the rebuilt ones.
                                // Spans of different length, or a missing *FN in the source, leave
                                // the rebuilt command as it is. The loop body runs at most once.
                                var findCommand = "*FN";
                                int srcStart = ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(findCommand));
                                int destStart = ByteSearch(strBytes, Encoding.ASCII.GetBytes(findCommand));
                                while (srcStart >= 0)
                                {
                                    findCommand = ";";
                                    // The ';' search starts at the *FN position, so it finds the
                                    // terminator of that command; the copy stops before the ';'
                                    // itself.
                                    int srcEnd = ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(findCommand), srcStart);
                                    int destEnd = ByteSearch(strBytes, Encoding.ASCII.GetBytes(findCommand), destStart);
                                    if (srcEnd < 0 || destEnd < 0)
                                    {
                                        srcStart = -1;
                                        break;
                                    }
                                    if (srcEnd - srcStart != destEnd - destStart)
                                    {
                                        srcStart = -1;
                                        break;
                                    }
                                    Array.Copy(orgFileHeader, srcStart, strBytes, destStart, srcEnd - srcStart);
                                    break;
                                }

                                ptrRes = PinResultBuffer(strBytes);
                            }
                        }
                    }
                }
            }
            if (exitCode == WpsErrorCode.WPS_ERROR_NONE)
            {
                stateTrans = WpsStatusCode.WPS_STATUS_PMCOM;
                StatusReport(ReportStatus.Status, (int)stateTrans);
                logStr = String.Format(
                        "{0}:PMcom={1}",
                        MethodBase.GetCurrentMethod().Name,
                        pmcommandStr
                    );
                outLog(LogLevel.Trace, logStr);
            }
            else
            {
                logStr = String.Format(
                        "{0}:Failed to create PMcom {1}",
                        MethodBase.GetCurrentMethod().Name, logStr
                    );
                outLog(LogLevel.Critical, logStr);
            }
            return ptrRes;
        }

        /// <summary>
        /// Finds the pass condition and head model for the job. The file is printerName.ZIP, or for
        /// the executable printerName.WPS with the ZIP as fallback. The newer XmlSaveInfo format is
        /// tried first and the older PassDivCondXml array on failure; any load error ends as
        /// WPS_ERROR_CONFIGFILE. A condition matches on print quality, on wl in the newer format,
        /// and on its nozzle count; the plane count is then taken from inNumPlanes.
        /// </summary>
        private static WpsErrorCode preparePassRearrangeCond(JobParameter job, ref PhysicalHead physicalHead, ref PassRearrangementCondition passCond, int asNozzles = 0, bool isExe = false)
        {
            // API creation error : do not create file
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;

            physicalHead = null;
            passCond = null;
            string baseSettingFile = isExe ? Path.Combine(baseDirectory, printerName + ".WPS") : Path.Combine(baseDirectory, printerName + ".ZIP");
            if (File.Exists(baseSettingFile) == false)
            {
                string zipSettingFile = Path.Combine(baseDirectory, printerName + ".ZIP");
                if (isExe && File.Exists(zipSettingFile))
                    baseSettingFile = zipSettingFile;
                else
                    baseSettingFile = "";
            }

            if (baseSettingFile == "")
            {
                outLog(LogLevel.Trace, "No Setting File Found. " + baseSettingFile);
                return WpsErrorCode.WPS_ERROR_CONFIGFILE;
            }
            try
            {
                passCond = null;
                physicalHead = null;

                var xmlSaveInfo = new XmlSaveInfo();
                PassDivCondXml[] xmlPassDivConds = null;
                if (Path.GetExtension(baseSettingFile).Contains("WPS"))
                {
                    // from EXE loadFile
                    try
                    {
                        xmlSaveInfo.LoadInfo(baseSettingFile);
                    }
                    catch
                    {
                        try
                        {
                            xmlPassDivConds = PassDivCondXml.LoadFromFile(baseSettingFile);
                        }
                        catch
                        {
                            throw new Exception();
                        }
                    }
                }
                else
                {
                    try
                    {
                        xmlSaveInfo.LoadFromZipFile(baseSettingFile);
                    }
                    catch
                    {
                        try
                        {
                            xmlPassDivConds = PassDivCondXml.LoadFromZipFile(baseSettingFile);
                        }
                        catch
                        {
                            throw new Exception();
                        }
                    }

                }
                passCond = new PassRearrangementCondition();
                if (xmlPassDivConds == null)
                {
                    // Old setting file(new header format after ver No.3)
                    foreach (var xmlWork in xmlSaveInfo.passRearrangeConditions)
                    {
                        PassRearrangementCondition pass = new PassRearrangementCondition(xmlWork);
                        // Matching conditions are tried in file order. The first whose asNozzles
                        // equals the requested count, or the head's base count when 0 is
                        // requested, is kept; a mismatch clears both outputs and the search goes
                        // on.
                        if (job.printQuality == pass.pq && job.wl == pass.wl)
                        {
                            passCond = new PassRearrangementCondition(xmlWork);
                            passCond.ef = job.efParam;
                            // Row bytes per pass: source bytes divided by passCr, rounded up, then
                            // rounded up to a multiple of 8; for example, 1000 bytes with passCr 3
                            // give 334, which rounds to 336.
                            var arrayLength = ((job.BandByteWidth + (ulong)passCond.passCr - 1) / (ulong)passCond.passCr + 7) / 8 * 8;
                            physicalHead = new PhysicalHead(xmlSaveInfo.physHeads[passCond.physHeadIndex], passCond.passPf, arrayLength);
                            if (asNozzles == 0)
                                asNozzles = physicalHead.baseNumNozzle;
                            if (passCond.asNozzles == 0)
                                passCond.asNozzles = physicalHead.baseNumNozzle;
                            if (asNozzles == passCond.asNozzles)
                                break;
                            else
                            {
                                passCond = null;
                                physicalHead = null;
                            }
                        }
                    }
                }
                else
                {
                    // Old old setting file(old format)
                    foreach (var xml in xmlPassDivConds)
                    {
                        var passDivCond = xml.toPassDivCond();
                        // There is no break here, so the last condition with the job's print
                        // quality is the one kept.
                        if (job.printQuality == passDivCond.pq)
                        {
                            passCond = new PassRearrangementCondition(passDivCond);
                            var xmlPhyHead = new XmlPhysicalHead();
                            // An equivalent head model is built in place of a stored one: four
                            // channels of totalNozzle nozzles at location 0 with step 1, and each
                            // further virtual head placed at the last head offset.
                            xmlPhyHead.commonSet = string.Format("600,{0},{1}", passCond.numVirtualHead, (passDivCond.headPfOffset.Count() > 0) ? passDivCond.headPfOffset[passDivCond.headPfOffset.Count() - 1] : 0);
                            xmlPhyHead.numChannelNozzle = string.Format("{0},{1},{2},{3}", passDivCond.totalNozzle, passDivCond.totalNozzle, passDivCond.totalNozzle, passDivCond.totalNozzle);
                            xmlPhyHead.location = "0,0,0,0";
                            xmlPhyHead.nozzleStep = "1,1,1,1";
                            for (int i = 4; i < passCond.numVirtualHead; i++)
                            {
                                xmlPhyHead.numChannelNozzle += string.Format(",{0}", passDivCond.totalNozzle);
                                xmlPhyHead.nozzleStep += ",1";
                                xmlPhyHead.location += string.Format(",{0}", passDivCond.headPfOffset[passDivCond.headPfOffset.Count() - 1]);
                            }
                            var arrayLength = ((job.BandByteWidth + (ulong)passCond.passCr - 1) / (ulong)passCond.passCr + 7) / 8 * 8;
                            physicalHead = new PhysicalHead(xmlPhyHead,
                                passCond.passPf,
                                arrayLength);
                        }
                    }
                    if (passCond != null && physicalHead != null)
                    {
                        if (asNozzles == 0)
                            asNozzles = physicalHead.baseNumNozzle;
                        if (passCond.asNozzles == 0)
                            passCond.asNozzles = physicalHead.baseNumNozzle;
                        if (asNozzles != passCond.asNozzles)
                        {
                            passCond = null;
                            physicalHead = null;
                        }
                    }
                }
                if (passCond == null || physicalHead == null)
                {
                    outLog(LogLevel.Trace, string.Format("No suitable PQ/WL Found. PQ[{0}]/WL[{1}] or AS Nozzles[{2}]  Printer[", job.printQuality, job.wl, passCond != null ? passCond.asNozzles : asNozzles) + printerName + "]");
                    return WpsErrorCode.WPS_ERROR_NOPQ;
                }

                int basePlanes = -1;
                // Takes the first inNumPlanes entry that can hold the job's input planes; for
                // example, entries 4 and 8 with 6 input planes give 8. No such entry returns
                // WPS_ERROR_CONFIGFILE.
                foreach (int i in passCond.inNumPlanes)
                    if (job.inColorMode <= i)
                    {
                        basePlanes = Math.Max(basePlanes, i);
                        break;
                    }
                if (basePlanes <= 0)
                {
                    outLog(LogLevel.Trace, string.Format(
                            "{0}:pass div cond creation failed. Not support color mode {1}",
                            MethodBase.GetCurrentMethod().Name, job.inColorMode)
                            );
                    return WpsErrorCode.WPS_ERROR_CONFIGFILE;

                }
                else
                {
                    passCond.inNumPlane = basePlanes;
                }
            }
            catch
            {
                exitCode = WpsErrorCode.WPS_ERROR_CONFIGFILE;
            }
            return exitCode;
        }
        /// <summary>
        /// Rewrites the caller's commands for the printer. It removes *PQ, *WL and *EF, replaces or
        /// inserts *IP with passCr and dot size, and drops *PC when per-plane print counts are
        /// given. It inserts *TP with the pass count and the condition's header command, then adds
        /// the footer and *SD, carrying the width in bits and the height, before *FF. A negative
        /// wholePass skips *TP.
        /// </summary>
        private static string MakePMcomString(JobParameter job, PassRearrangementCondition cond, int wholePass = 0)
        {
            string pmcommand = job.pmCommands ?? "";
            pmcommand = ReplaceAddCommandTop(pmcommand, "", "*PQ");
            pmcommand = ReplaceAddCommandTop(pmcommand, "", "*WL");
            // Remove EF Commands are gl_n
            pmcommand = ReplaceAddCommandTop(pmcommand, "", "*EF");
            pmcommand = ReplaceAddCommandTop(pmcommand, "*IP" + cond.passCr.ToString() + "," + job.dotSize.ToString() + ";", "*IP");
            if ((job.printCount.Count == 4))
                pmcommand = ReplaceAddCommandTop(pmcommand, "", "*PC");
            if (wholePass >= 0)
                pmcommand = ReplaceAddCommandTop(pmcommand, "*TP" + wholePass.ToString() + ";", "");

            // Inserted only when the header command is not already present word for word.
            pmcommand = ReplaceAddCommandTop(pmcommand, cond.headerCommand, "");

            pmcommand = AddCommandEnd(pmcommand, cond.footerCommand);
            pmcommand = AddCommandEnd(pmcommand, "*SD" + (job.orgFileImageSize.Width * job.bitPerPix).ToString() + "," + job.orgFileImageSize.Height.ToString() + ";");

            return pmcommand;
        }
        /// <summary>
        /// Copies exactly length bytes and decodes them as ASCII, so embedded NULs are kept and no
        /// terminator is needed; a length of 0 or less gives an empty string.
        /// </summary>
        private static string IntPtr2String(IntPtr stringPtr, int length)
        {
            string data = "";
            if (length > 0)
            {
                byte[] inString = new byte[length];
                Marshal.Copy(stringPtr, inString, 0, inString.Length);
                data = Encoding.ASCII.GetString(inString);
            }
            return data;
        }
        /// <summary>
        /// Checks the printer answer against the head model and stores the print width. It needs
        /// CM8, an HS entry with exactly two numbers whose first equals the head's first-channel
        /// nozzle count (with or without its nozzle step), and a numeric PG; anything else returns
        /// WPS_ERROR_PRINTER. For example, HS180,600; matches a 180-nozzle channel, and a 1200 head
        /// resolution then sets resolutionMultiply to 2.
        /// </summary>
        private static WpsErrorCode checkPmAns(string pmAns, ref PhysicalHead phyHead, ref HeadBlock head)
        {
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;

            // Chaeck printerName
            string command = PickPmCommand(pmAns, "CM8");
            if (command == "")
                return WpsErrorCode.WPS_ERROR_PRINTER;
            command = PickPmCommand(pmAns, "HS");
            if (command == "")
                return WpsErrorCode.WPS_ERROR_PRINTER;
            string[] nzls = command.Replace(";", "").Replace("HS", "").Split(new char[] { ',' });
            if (nzls.Length == 2)
            {
                int asNozzles = int.Parse(nzls[0]);
                int resolution = int.Parse(nzls[1]);
                if ((phyHead.numberOfNozzle[0] * phyHead.nozzleStep[0] != asNozzles) && (phyHead.numberOfNozzle[0] != asNozzles))
                    return WpsErrorCode.WPS_ERROR_PRINTER;
                if ((phyHead.resolution % resolution) == 0)
                    phyHead.resolutionMultiply = phyHead.resolution / resolution;
            }
            else
                return WpsErrorCode.WPS_ERROR_PRINTER;

            // printWidth is zeroed first, so a failed PG check leaves 0 rather than the previous
            // job's width.
            head.printWidth = 0;
            command = PickPmCommand(pmAns, "PG");
            if (command == "")
                return WpsErrorCode.WPS_ERROR_PRINTER;
            command = command.Replace(";", "");
            command = command.Replace("PG", "");
            ulong printWidth;
            if (ulong.TryParse(command, out printWidth))
            {
                head.printWidth = printWidth;
            }
            else
            {
                return WpsErrorCode.WPS_ERROR_PRINTER;
            }
            return exitCode;
        }
        /// <summary>
        /// Connects one named-pipe client from a name such as \\.\pipe\job, which splits on
        /// backslashes into ".", "pipe" and "job", used as server and pipe name. The output side
        /// waits without a time limit. The input side waits up to 10000 ms, after which Connect
        /// throws TimeoutException. On input success inStream wraps the pipe.
        /// </summary>
        private static WpsErrorCode OpenPipe(string pipeName, bool isOut)
        {
            WpsErrorCode exitCode = WpsErrorCode.WPS_ERROR_NONE;

            string[] pipeNames = pipeName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);

            if (isOut)
            {
                outPipe = new NamedPipeClientStream(pipeNames[0], pipeNames[2], PipeDirection.Out);
                outPipe.ConnectAsync().Wait();
                if (outPipe.IsConnected == false)
                    exitCode = WpsErrorCode.WPS_ERROR_PIPE;
            }
            else
            {
                inPipe = new NamedPipeClientStream(pipeNames[0], pipeNames[2], PipeDirection.In);
                inPipe.Connect(10000);
                if (inPipe.IsConnected == false)
                    exitCode = WpsErrorCode.WPS_ERROR_PIPE;
                else
                    inStream = new BinaryReader(inPipe);
            }
            return exitCode;
        }

        private static void abortProgram()
        {
        }


        /// <summary>
        /// Reader over inPipe, created by OpenPipe for the input side and handed to InBandManager2
        /// by WpsConversionStart.
        /// </summary>
        public static BinaryReader inStream;

    }
}
