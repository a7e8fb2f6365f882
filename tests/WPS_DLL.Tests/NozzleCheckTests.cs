using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace WPS_DLL.Tests
{
    public class NozzleCheckTests
    {
        private const string DeviceDefaults = "@CL-4;";

        /// <summary>Job settings, then WpsNozzleCheckSetting with the job's PM commands.</summary>
        private static string Setting(string jobPq = "1")
        {
            Host.JobSettings(Host.ZipFolder(), Host.SampleJob(jobPq));
            IntPtr model = Marshal.StringToHGlobalAuto("SAMPLE");
            IntPtr basePm = Marshal.StringToHGlobalAuto("\x07PtMngCom*ID1;*PQ1;*WL0;*IP2,2;*FF0;");
            IntPtr defaults = Marshal.StringToHGlobalAnsi(DeviceDefaults);
            try
            {
                IntPtr result = WpsDll.WpsNozzleCheckSetting(model, basePm, defaults, DeviceDefaults.Length);
                return Marshal.PtrToStringAnsi(result);
            }
            finally
            {
                Marshal.FreeHGlobal(model);
                Marshal.FreeHGlobal(basePm);
                Marshal.FreeHGlobal(defaults);
            }
        }

        private static byte[] Pattern(string answer, out int result)
        {
            return Host.ReadOutput(name =>
            {
                IntPtr ans = Marshal.StringToHGlobalAnsi(answer);
                IntPtr pipe = Marshal.StringToHGlobalAuto(name);
                try { return WpsDll.WpsOutNozzleCheckPattern(ans, answer.Length, pipe); }
                finally { Marshal.FreeHGlobal(ans); Marshal.FreeHGlobal(pipe); }
            }, out result);
        }

        /// <summary>The pixels of a row that are set.</summary>
        private static int[] Set(byte[] row)
        {
            return Enumerable.Range(0, row.Length * 8).Where(x => (row[x >> 3] & (0x80 >> (x & 7))) != 0).ToArray();
        }

        [Fact]
        public void NozzleCheckPatternHasADashPerNozzleAndTheNumbers()
        {
            // 100 places of 2 dashes of 32 pixels; per plane pair 8 nozzles, 9 scans of 2 lines, 20 comment lines.
            Assert.EndsWith("*SD6400,92;*FF0", Setting());
            int result;
            var output = new PassStream(Pattern(Host.Answer, out result));
            Assert.Equal(0, result);
            Assert.True(output.Ended);
            // 11 scans for each pair of the 4 planes.
            Assert.Equal(22, output.Passes.Count);
            Assert.All(output.Passes, pass => Assert.All(pass.Planes, plane => Assert.Equal(8, plane.Count)));

            for (int pair = 0; pair < 2; pair++)
            {
                var scans = output.Passes.Skip(pair * 11).Take(11).ToList();
                // The base scan: every nozzle of the pair's first group plane prints the first 32 pixels.
                Assert.All(scans[0].Planes[0], row => Assert.Equal(Enumerable.Range(0, 32), Set(row)));
                for (int scan = 2; scan < 11; scan++)
                    for (int plane = 0; plane < 4; plane++)
                        for (int nozzle = 0; nozzle < 8; nozzle++)
                        {
                            int[] dots = Set(scans[scan].Planes[plane][nozzle]);
                            // The second pair's second image also goes to the group's second plane.
                            if (plane / 2 == pair || (pair == 1 && plane == 1))
                                Assert.Equal(Enumerable.Range((nozzle * 2 + plane % 2) * 32, 32), dots);
                            else
                                Assert.Empty(dots);
                        }
                // The first check scan also carries the nozzle numbers.
                Assert.True(Set(scans[1].Planes[pair * 2][0]).Length > 32);
            }
        }

        [Fact]
        public void NozzleCheckSettingTakesThePassDivisionConditionOfItsPq()
        {
            // Job settings for PQ2, the nozzle check for PQ1.
            string pm = Setting("2");
            Assert.Contains("*HC9;", pm);
            Assert.Contains("*FC9;", pm);
        }

        [Fact]
        public void NozzleCheckRejectsAnAnswerWithoutHeadSize()
        {
            Assert.NotNull(Setting());
            int result;
            Pattern("\x07PtMngCom*CM8;@PG4096;", out result);
            Assert.Equal(-10, result);
        }
    }
}
