/*
 * Runs the exporter on a copy of the sample application and checks the PhysicalElectricalLinks
 * relation of the XML export. The first test flattens each link into text. Each pin becomes its
 * type plus the chain of entity names down to it, and pins given as EntityRef are resolved through
 * the pins written earlier with an id. The other tests overwrite one input file in the sample
 * folder before running, then check the exit code, the log, or that the relation is missing. Each
 * ExporterRun sits in a using block, so it is disposed when the test ends.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ApplicationDataExporter.Tests
{
    public class ExternalWiringTests
    {
        private static string Name(XElement entity)
        {
            // SingleOrDefault yields null for an entity with no Name property, and throws if there
            // are two. The chain builders either skip that null or join it as empty text.
            return entity.Elements("Property").Where(p => (string)p.Attribute("name") == "Name").Select(p => p.Value).SingleOrDefault();
        }

        private static XElement Links(XDocument export)
        {
            // Returns null when the export has no such relation. The last test relies on that,
            // rather than on an empty relation.
            return export.Root.Elements("Relation").SingleOrDefault(r => (string)r.Attribute("name") == "PhysicalElectricalLinks");
        }

        [Fact]
        public void ExportsTheSampleConnectionsAsPhysicalElectricalLinks()
        {
            using (var run = new ExporterRun())
            {
                // CopySample gives the application path, which is passed first, followed by the
                // window option.
                run.Run(run.CopySample(), "-HideWindow", "Yes");
                Assert.Equal(0, run.ExitCode);
                var export = run.Export();
                // Every pin written with an id, as its type and the chain of names down to it.
                var written = export.Descendants("Entity").Where(e => e.Attribute("id") != null && ((string)e.Attribute("type")).EndsWith("Pin")).ToDictionary(e => (string)e.Attribute("id"),
                    e => e.Attribute("type").Value + ":" + string.Join("\\", e.AncestorsAndSelf("Entity").Reverse().Select(Name).Where(n => n != null)));
                // A pin referenced by id, or a pin not written before identified by its chain of names.
                string Pin(XElement pin) => pin.Name == "EntityRef" ? written[(string)pin.Attribute("refId")]
                    : pin.Attribute("type").Value + ":" + string.Join("\\", pin.DescendantsAndSelf("Entity").Reverse().Select(Name));

                // Only Entity children are taken. The duplicate connection comes back as an
                // EntityRef, so three links remain to match the three expected strings.
                var links = Links(export).Elements("Entity").ToArray();
                Assert.All(links, l => Assert.Equal("PhysicalElectricalLink", (string)l.Attribute("type")));
                // Groups of a link are joined by " | " and pins within a group by a space, so the
                // third link has two groups of two pins each.
                Assert.Equal(new[]
                {
                    "DevicePin:Sensor1\\1 | ConnectorPin:Rack1\\IoUnit1\\X1\\A1",
                    "DevicePin:Ecu1\\X1\\2 | ConnectorPin:Rack1\\IoUnit1\\X1\\B1",
                    "DevicePin:Ecu1\\GND DevicePin:Ecu1\\X9\\7 | ConnectorPin:Rack1\\IoUnit1\\X1\\A2 ConnectorPin:Rack1\\IoUnit1\\X2\\A3"
                }, links.Select(l => string.Join(" | ", l.Element("Relation").Elements("Entity").Select(g =>
                {
                    Assert.Equal("PinGroup", (string)g.Attribute("type"));
                    // An EntityRef pin must have been written with an id earlier in the document,
                    // or the dictionary lookup throws.
                    return string.Join(" ", g.Element("Relation").Elements().Select(Pin));
                }))));
                // Pin 7 is written inline and nests its connector, which nests its block. Its
                // chain is therefore built by reversing DescendantsAndSelf, giving Ecu1\X9\7.
                var unknownPin = links[2].Descendants("Entity").Single(e => Name(e) == "7");
                Assert.Equal(new[] { "DevicePin", "Connector", "DeviceBlock" }, unknownPin.DescendantsAndSelf("Entity").Select(e => (string)e.Attribute("type")));

                // The connection listed twice: reported, and written again as a closed reference.
                Assert.Contains("Duplicate export of Connection", run.Error);
                // The relation's last child is the reference back to the first link's id.
                Assert.Equal((string)links[0].Attribute("id"), (string)Links(export).Elements().Last().Attribute("refId"));
            }
        }

        [Fact]
        public void APinInAnotherBucketEndsTheExport()
        {
            using (var run = new ExporterRun())
            {
                var application = run.CopySample();
                // The harness now holds one connection whose only node sits under a bucket of type
                // OtherBucket, not under a device or hardware pin.
                File.WriteAllText(run.InFolder("ExternalCableHarness.xml"),
                    "<ItemFile><Buckets><Bucket key='other' Type='OtherBucket'/></Buckets><Components><ExternalWiringTopology><Connections>" +
                    "<Connection><Ports><NodeSet><Nodes><Node Id='Sensor1\\1' Parent='#other'/></Nodes></NodeSet></Ports></Connection>" +
                    "</Connections></ExternalWiringTopology></Components></ItemFile>");
                run.Run(application, "-HideWindow", "Yes");
                Assert.Equal(ExporterRun.MinusOne, run.ExitCode);
                // The failure is written to the log in the sample folder, not to an export.
                Assert.StartsWith("Unexpected pin type", File.ReadAllText(run.InFolder("ApplicationDataExporter.log")));
            }
        }

        [Theory]
        [InlineData("ExternalCableHarness.xml")]
        [InlineData("DeviceTopology.xml")]
        [InlineData("HardwareTopology.xml")]
        public void WritesNoLinksWithoutHarnessDevicesOrHardware(string emptied)
        {
            using (var run = new ExporterRun())
            {
                var application = run.CopySample();
                // An ItemFile with no content, so that source yields nothing to connect.
                File.WriteAllText(run.InFolder(emptied), "<ItemFile/>");
                run.Run(application, "-HideWindow", "Yes");
                Assert.Equal(0, run.ExitCode);
                Assert.Null(Links(run.Export()));
            }
        }
    }
}
