/*
 * Conversion tests that use Host as the print host: each one loads the sample job's settings from
 * a fresh SAMPLE.ZIP folder, applies option strings, runs the conversion over named pipes and
 * parses the output into a PassStream. Most of them assert that the dot counts per plane equal
 * those of the input job, so that rearrangement, edges, NG nozzles and effects move dots without
 * losing or adding any. Others check the error codes for bad printer answers, bad options, missing
 * settings and a closed pipe.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WPS_DLL.Tests
{
    public class ConversionTests
    {
        /// <summary>Job settings from the sample ZIP, the options (--onePass=0 for none), then a conversion.</summary>
        private static PassStream Convert(string options = "--onePass=0", string pq = "1", int expected = 0, Action beforeStart = null)
        {
            // pq replaces the job's "*PQ1;", which picks the pass rearrangement condition that the
            // settings use.
            byte[] job = Host.SampleJob(pq);
            Assert.NotNull(Host.JobSettings(Host.ZipFolder(), job));
            Assert.Equal(0, Host.Options(options));
            // The hook runs after JobSettings, which calls Init and so clears OnStatus, and before
            // the conversion starts; a status handler set any earlier would be lost.
            beforeStart?.Invoke();
            int result;
            byte[] output = Host.Convert(job, out result);
            Assert.Equal(expected, result);
            // A terminate drops what is still queued, so a broken stream may hold anything up to the header.
            return output == null || expected == -9 ? null : new PassStream(output);
        }

        [Fact]
        public void ConversionPrintsEveryDotOnce()
        {
            var output = Convert();
            Assert.True(output.Ended);
            // JobDots counts the set bits of each plane of the input, so any lost or extra dots
            // change a total.
            Assert.Equal(Host.JobDots(Host.SampleJob()), output.Dots());
            Assert.All(output.Passes, pass => Assert.Equal(4, pass.Planes.Count));
            Assert.All(output.Passes, pass => Assert.All(pass.Planes, plane => Assert.Equal(8, plane.Count)));
            // The first four passes alternate between CR offsets 0 and 1.
            Assert.Equal(new[] { 0, 1, 0, 1 }, output.Passes.Take(4).Select(p => p.Cr));
            // The 5 mm end margin (1417 at 7200) and at most the job's 34 lines of 6 units.
            Assert.InRange(output.EndFeed - 1417, -34 * 6, 34 * 6);
        }

        [Fact]
        public void HeadBuffersFromTheSharedPoolStartBlank()
        {
            // Buffers that the host process used and gave back to the shared pool.
            var used = Enumerable.Range(0, 16).Select(i => System.Buffers.ArrayPool<byte>.Shared.Rent(64)).ToList();
            // Each of the 16 pooled buffers gets a nonzero first byte before it goes back, so a
            // buffer that is rented later without being cleared adds dots and the totals no longer
            // match.
            used.ForEach(buffer => { buffer[0] = 0xFF; System.Buffers.ArrayPool<byte>.Shared.Return(buffer); });
            // The start edge leaves nozzles without a line, which print the head's blank buffer.
            Assert.Equal(Host.JobDots(Host.SampleJob()), Convert("--edgeProcess=1,0").Dots());
        }

        [Fact]
        public void EffectMasksShareTheLinesOfOverlapNozzles()
        {
            // With PQ 2 the effect masks must still give each dot to one nozzle only, so the
            // totals equal the job's.
            var output = Convert(pq: "2");
            Assert.Equal(Host.JobDots(Host.SampleJob()), output.Dots());
        }

        [Fact]
        public void NgNozzleHandsItsDotsToTheOverlapNozzle()
        {
            var output = Convert("--ngNozzle=1-2", "2");
            Assert.Equal(Host.JobDots(Host.SampleJob()), output.Dots());
            // The assertions treat the option as plane 1, nozzle 2: that row stays blank in every
            // pass, while the second plane's second nozzle prints in some pass.
            Assert.All(output.Passes, pass => Assert.All(pass.Planes[0][1], b => Assert.Equal(0, b)));
            Assert.Contains(output.Passes, pass => pass.Planes[1][1].Any(b => b != 0));
        }

        [Fact]
        public void NgNozzleWithoutOverlapNozzlesIsAnEffectError()
        {
            // Under PQ 1 the same option fails with -3, and nothing comes out of the output pipe
            // within the 500 ms that ReadOutput waits after an error.
            Assert.Null(Convert("--ngNozzle=1-2", expected: -3));
        }

        [Fact]
        public void PrinterAnswerAndMissingSettingsErrors()
        {
            byte[] job = Host.SampleJob();
            Host.JobSettings(Host.ZipFolder(), job);
            int result;
            // Each answer below differs from Host.Answer: the first has no *HS, the second gives
            // 16 instead of 8, and the third has no *CM; all of them give -10.
            Host.Convert(job, out result, "\x07PtMngCom*CM8;@PG4096;");
            Assert.Equal(-10, result);
            Host.Convert(job, out result, "\x07PtMngCom*CM8;*HS16,600;@PG4096;");
            Assert.Equal(-10, result);
            Host.Convert(job, out result, "\x07PtMngCom*HS8,600;@PG4096;");
            Assert.Equal(-10, result);

            // A job with PQ 7 makes WpsJobSettings return IntPtr.Zero, and after that even the PQ
            // 1 job converts to -4.
            Assert.Null(Host.JobSettings(Host.ZipFolder(), Host.SampleJob("7")));
            Host.Convert(job, out result);
            Assert.Equal(-4, result);
        }

        [Fact]
        public void TerminateStopsTheConversion()
        {
            Convert(expected: -9, beforeStart: () => Host.OnStatus = (kind, value) =>
            {
                // The first progress report terminates the run, so the conversion returns -9 and
                // logs the line checked below.
                if (kind == (int)WpsDll.ReportStatus.Progress)
                    WpsDll.WpsConversionTerminate();
            });
            Assert.Contains("StartConversion : terminate by function call", Host.Log);
        }

        [Fact]
        public void OnePassAddGrowsEveryPassFeed()
        {
            var plain = Convert();
            // WpsOnePassAdd is called after the options and before the start; each pass's feed is
            // then compared with the one of the plain run.
            var added = Convert("--onePass=10", beforeStart: () => WpsDll.WpsOnePassAdd(1));
            Assert.Equal(plain.Passes.Count, added.Passes.Count);
            // (8 nozzles + 10) * 7200 / (600 * passPf 2)
            Assert.All(plain.Passes.Zip(added.Passes, (p, a) => a.Feed - p.Feed), growth => Assert.Equal(108, growth));
        }

        [Fact]
        public void PlaneSelectionLeavesOtherPlanesEmpty()
        {
            // Planes 1 and 3 are indices 0 and 2 of the dot arrays; the planes that are not
            // selected come out empty rather than moved.
            var dots = Convert("--planeSelection=1,3").Dots();
            var job = Host.JobDots(Host.SampleJob());
            Assert.Equal(new[] { job[0], 0, job[2], 0 }, dots);
            // Layer 1 holds the heads of planes 1 and 2; the others belong to no layer.
            Assert.Equal(new[] { 0, 0, job[2], job[3] }, Convert("--layerSelection=2").Dots());
        }

        [Fact]
        public void StartEdgeFeedsLessFirstAndPrintsEveryDot()
        {
            var plain = Convert();
            var edge = Convert("--edgeProcess=1,0");
            // The start edge makes the first pass feed less than in the plain run while every dot
            // still prints; mode 1,1 is checked for totals only.
            Assert.True(edge.Passes[0].Feed < plain.Passes[0].Feed);
            Assert.Equal(Host.JobDots(Host.SampleJob()), edge.Dots());
            Assert.Equal(Host.JobDots(Host.SampleJob()), Convert("--edgeProcess=1,1").Dots());
        }

        [Fact]
        public void LayerOffsetMovesTheLayersDots()
        {
            var plain = Convert();
            var moved = Convert("--layerOffset=(1,8,0)");
            Assert.Equal(plain.Passes.Count, moved.Passes.Count);
            for (int pass = 0; pass < plain.Passes.Count; pass++)
                for (int plane = 0; plane < 4; plane++)
                    for (int row = 0; row < 8; row++)
                    {
                        // Rows are compared byte by byte: in a shifted plane a zero byte enters at
                        // the start and the row's last byte drops, so the length stays the same.
                        byte[] before = plain.Passes[pass].Planes[plane][row], after = moved.Passes[pass].Planes[plane][row];
                        // Layer 1 is planes 1 and 2: 8 pixels right are 4 of each CR pass, one byte at 2 bits.
                        if (plane < 2)
                            Assert.Equal(new byte[] { 0 }.Concat(before.Take(before.Length - 1)), after);
                        else
                            Assert.Equal(before, after);
                    }
        }

        [Fact]
        public void LayerOffsetOnHeadsThatShareAnInputPlane()
        {
            string folder = Host.ZipFolder();
            // The changed row maps all four virtual heads to input plane 1; exe: true goes through
            // WpsJobSettingsExe, and the layer offset must still be accepted.
            File.WriteAllText(Path.Combine(folder, "SAMPLE.WPS"), File.ReadAllText(Path.Combine(Host.Settings, "SAMPLE.WPS"))
                .Replace("<v2iTable><string>4,1,2,3,4</string></v2iTable>", "<v2iTable><string>4,1,1,1,1</string></v2iTable>"));
            Assert.NotNull(Host.JobSettings(folder, Host.SampleJob(), exe: true));
            Assert.Equal(0, Host.Options("--layerOffset=(1,8,0)"));
        }

        [Fact]
        public void OutputPipeClosedByTheHostIsAPipeError()
        {
            byte[] job = Host.SampleJob();
            Assert.NotNull(Host.JobSettings(Host.ZipFolder(), job));
            int result;
            // hangUp makes the host close the output pipe as soon as the library connects and
            // write the job only after that; the library then reports -5.
            Host.Convert(job, out result, hangUp: true);
            Assert.Equal(-5, result);
        }

        [Fact]
        public void DataAddedAfterTheEndOfProduceIsDropped()
        {
            var output = new BlockingStream();
            var producer = new QueueProducer(new BinaryWriter(output), null);
            producer.StartConsumer();
            producer.AddData(new byte[] { 1 });
            // EndOfProduce comes while the consumer is blocked in its first write, so the second
            // AddData arrives after the end and must not reach the stream.
            producer.EndOfProduce();
            // The consumer is still writing the first chunk.
            producer.AddData(new byte[] { 2 });
            output.Release.Set();
            // Spins until the consumer has finished, so ToArray sees everything it wrote.
            while (producer.IsConsumerRunning) { }
            Assert.Equal(new byte[] { 1 }, output.ToArray());
        }

        /// <summary>A stream whose writes wait until Release is set.</summary>
        private class BlockingStream : MemoryStream
        {
            /// <summary>
            /// A manual reset event stays set once set, so every later write passes without
            /// waiting.
            /// </summary>
            public readonly System.Threading.ManualResetEvent Release = new System.Threading.ManualResetEvent(false);

            public override void Write(byte[] buffer, int offset, int count)
            {
                Release.WaitOne();
                base.Write(buffer, offset, count);
            }
        }

        [Fact]
        public void InvalidOptionsAndOptionsBeforeJobSettings()
        {
            Host.JobSettings(Host.ZipFolder(), Host.SampleJob());
            // Malformed values, a layer offset with two fields and one naming layer 2 all give -6.
            Assert.Equal(-6, Host.Options("--planeSelection=1,x"));
            Assert.Equal(-6, Host.Options("--layerSelection=a"));
            Assert.Equal(-6, Host.Options("--layerOffset=(1,8)"));
            Assert.Equal(-6, Host.Options("--layerOffset=(2,8,0)"));
            // Init drops the job settings, so options given before WpsJobSettings give -3.
            Host.Init(Host.Settings);
            Assert.Equal(-3, Host.Options("--onePass=1"));
        }
    }
}
