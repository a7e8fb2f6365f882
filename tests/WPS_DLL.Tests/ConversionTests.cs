using System.Linq;
using Xunit;

namespace WPS_DLL.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void ConversionPrintsEveryDotOnce()
        {
            byte[] job = Host.SampleJob();
            Assert.NotNull(Host.JobSettings(Host.ZipFolder(), job));
            int result;
            var output = new PassStream(Host.Convert(job, out result));
            Assert.Equal(0, result);
            Assert.True(output.Ended);
            Assert.Equal(Host.JobDots(job), Enumerable.Range(0, 4).Select(output.Dots).ToArray());
        }
    }
}
