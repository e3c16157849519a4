/*
 * Runs the exporter with no arguments, expecting exit code ExporterRun.MinusOne and usage text
 * naming -OutputDir on the error output, and on a copied sample, expecting an Exchange root of
 * version 1.0.
 */
using Xunit;

namespace ApplicationDataExporter.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutArgumentsPrintsUsageAndExitsMinusOne()
        {
            using (var run = new ExporterRun().Run())
            {
                Assert.Equal(ExporterRun.MinusOne, run.ExitCode);
                Assert.Contains("Usage:", run.Error);
                Assert.Contains("-OutputDir", run.Error);
            }
        }

        [Fact]
        public void ExportsTheSampleApplicationBesideIt()
        {
            using (var run = new ExporterRun())
            {
                run.Run(run.CopySample(), "-HideWindow", "Yes");

                Assert.Equal(0, run.ExitCode);
                var root = run.Export().Root;
                // LocalName ignores any namespace on the root.
                Assert.Equal("Exchange", root.Name.LocalName);
                Assert.Equal("1.0", (string)root.Attribute("version"));
            }
        }
    }
}
