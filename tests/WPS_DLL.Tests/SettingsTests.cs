/*
 * Tests that drive the WPS DLL through Host: initialising with a settings folder, building a
 * job-settings string from a ZIP folder or a .WPS file for sample jobs, converting jobs, and
 * finishing. Conversions are checked by comparing the dots of the output PassStream with the job's
 * own dots. Several asserts read Host.Log, so they rely on the lines earlier calls in the same
 * test wrote.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WPS_DLL.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void InitialiseLogsReadableLinesAndRejectsAMissingFolder()
        {
            Assert.Equal(0, Host.Init(Host.Settings));
            Assert.Equal("WpsInitialSettings:Base=" + Host.Settings + ",Log=Enable,Status=Enable", Host.Log.Single());
            // A folder that does not exist under the settings path makes Init return -1 instead of
            // 0.
            Assert.Equal(-1, Host.Init(Path.Combine(Host.Settings, "missing")));
        }

        [Fact]
        public void JobSettingsFromZipPickTheConditionOfPqAndWl()
        {
            string folder = Host.ZipFolder();
            // The SampleJob argument picks the condition: "2" gives *HC2 and *IP1,2, while "1"
            // gives *HC1 and *IP2,2.
            string pm = Host.JobSettings(folder, Host.SampleJob("2"));
            Assert.StartsWith("\x07PtMngCom*ID1;*HC2;*TP", pm);
            Assert.EndsWith("*IP1,2;*FNsample,user;*FC2;*SD1024,34;*FF0", pm);
            // The condition's PQ field is matched against but not copied into the output string.
            Assert.DoesNotContain("*PQ", pm);

            pm = Host.JobSettings(folder, Host.SampleJob("1"));
            Assert.Contains("*HC1;", pm);
            Assert.Contains("*IP2,2;", pm);
        }

        [Fact]
        public void JobSettingsWithoutAMatchingConditionGiveZero()
        {
            string folder = Host.ZipFolder();
            // PQ 7 matches no condition, so the result is null and the log names PQ[7] and WL[0].
            Assert.Null(Host.JobSettings(folder, Host.SampleJob("7")));
            Assert.Contains(Host.Log, line => line.StartsWith("No suitable PQ/WL Found. PQ[7]/WL[0]"));
            Assert.Null(Host.JobSettings(folder, Host.Replace(Host.SampleJob(), "*WL0;", "*WL1;")));
            // Library mode reads only the ZIP.
            Assert.Null(Host.JobSettings(Host.Settings, Host.SampleJob()));
        }

        [Fact]
        public void JobSettingsFallBackToThePassDivisionFormat()
        {
            byte[] job = Host.SampleJob();
            // With a .WPS file in the folder, the pass-division format supplies *HC9.
            string pm = Host.JobSettings(Host.ZipFolder("SAMPLE.WPS"), job);
            Assert.Contains("*HC9;", pm);
            Assert.Contains("*IP1,2;", pm);
            int result;
            var output = new PassStream(Host.Convert(job, out result));
            // The log is the failure message, so a failed conversion shows what was logged.
            Assert.True(result == 0, string.Join("\n", Host.Log));
            Assert.Equal(Host.JobDots(job), output.Dots());

            // Adding SAMPLE_DIV.xml beside the .WPS file makes the same job give null.
            Assert.Null(Host.JobSettings(Host.ZipFolder("SAMPLE.WPS", "SAMPLE_DIV.xml"), job));
        }

        [Fact]
        public void JobSettingsExeReadTheWpsFileAndLooseEffects()
        {
            byte[] job = Host.SampleJob("2");
            // Without a .WPS file the ZIP is read.
            Assert.Contains("*HC2;", Host.JobSettings(Host.ZipFolder(), job, exe: true));
            // Exe mode also finds *HC2 through the plain settings folder.
            Assert.Contains("*HC2;", Host.JobSettings(Host.Settings, job, exe: true));
            int result;
            var output = new PassStream(Host.Convert(job, out result));
            Assert.Equal(0, result);
            // Without the HALF mask the overlap nozzles would print every dot twice.
            Assert.Equal(Host.JobDots(job), output.Dots());
        }

        [Fact]
        public void FinishLogs()
        {
            // Init runs first so the finish line lands after a fresh log.
            Host.Init(Host.Settings);
            Assert.Equal(0, WpsDll.WpsFinish());
            Assert.Equal("WpsFinish", Host.Log.Last());
        }
    }
}
