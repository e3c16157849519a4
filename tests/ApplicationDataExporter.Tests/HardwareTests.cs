/*
 * Runs the exporter and checks the ResolvedHardwareSystems relation of the export. The helpers
 * look only one relation level below an entity and match entities by type and Name property, so
 * each assertion walks the tree step by step. The first test reads the sample's processor unit and
 * rack, down to connectors, slot pins, channel sets and angle units. The second writes its own
 * hardware topology, one unit with one IONode holding channels built from a case table. It then
 * checks which channels keep, change or lose their Number, and how pin roles become named
 * potentials.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ApplicationDataExporter.Tests
{
    public class HardwareTests
    {
        private static XElement[] Entities(XElement parent, string type)
        {
            // Takes the Entity children of all relations of parent, skipping EntityRef elements
            // and anything deeper.
            return parent.Elements("Relation").Elements("Entity").Where(e => (string)e.Attribute("type") == type).ToArray();
        }

        private static XElement Systems(ExporterRun run)
        {
            // Single throws if the relation is missing or repeated.
            return run.Export().Root.Elements("Relation").Single(r => (string)r.Attribute("name") == "ResolvedHardwareSystems");
        }

        private static string Property(XElement entity, string name)
        {
            // Returns null when the entity has no such property.
            return entity.Elements("Property").Where(p => (string)p.Attribute("name") == name).Select(p => p.Value).SingleOrDefault();
        }

        private static XElement Named(XElement parent, string type, string name)
        {
            // Throws unless exactly one entity of the type has the name.
            return Entities(parent, type).Single(e => Property(e, "Name") == name);
        }

        [Fact]
        public void ExportsTheSampleHardwareSystems()
        {
            using (var run = new ExporterRun())
            {
                run.Run(run.CopySample(), "-HideWindow", "Yes");
                Assert.Equal(0, run.ExitCode);
                var systems = Systems(run);
                // The two systems, in order: the processor unit, then the rack.
                Assert.Equal(new[] { "Rtpc", "Rack" }, systems.Elements("Entity").Select(e => (string)e.Attribute("type")));

                // systems.Parent is the root, so the search covers all root relations. The
                // arguments are type, then name.
                var rtpc = Named(systems.Parent, "Rtpc", "ProcessorUnit");
                Assert.Equal("Quad core 2.4 GHz", Property(rtpc, "ProcessorType"));
                Assert.Equal(4, Entities(Named(rtpc, "Netc", "ProcessorRouter"), "NetworkPort").Length);

                var unit = Named(Named(systems.Parent, "Rack", "Rack1"), "IOUnit_DS2702", "IoUnit1");
                Assert.Equal("4", Property(unit, "SlotCount"));
                // Two network ports on the unit's IO router, against four on the processor router.
                Assert.Equal(2, Entities(Named(unit, "IocNetRouter", "IoRouter1"), "NetworkPort").Length);
                Assert.Equal(new[] { "X1", "X2", "X3", "X4", "X5" }, Entities(unit, "Connector").Select(c => Property(c, "Name")));
                // Only X5, first named after its slot, refers to the pin its slot pin wrote.
                Assert.Equal(new[] { "X5" }, Entities(unit, "Connector").Where(c => c.Descendants("EntityRef").Any()).Select(c => Property(c, "Name")));
                // Every connector pin with its id and a "connector,pin" label, e.g. "X1,A1";
                // seventeen across the five connectors.
                var pins = Entities(unit, "Connector").SelectMany(c => Entities(c, "ConnectorPin").Select(p => new { Id = (string)p.Attribute("id"), Name = Property(c, "Name") + "," + Property(p, "Name") })).ToArray();
                Assert.Equal(17, pins.Length);
                // The unit has exactly one slot.
                var slotPins = Entities(Entities(unit, "Slot").Single(), "SlotPin");
                // Each of the first four slot pins holds a single EntityRef, mapped through the
                // ids to the connector pin it refers to.
                Assert.Equal(new[] { "X4,C1", "X4,C2", "X1,A1", "X1,A2" },
                    slotPins.Take(4).Select(s => pins.Single(p => p.Id == (string)s.Descendants("EntityRef").Single().Attribute("refId")).Name));
                // The fifth slot pin writes its connector pin F1 inline instead of referring to
                // one.
                Assert.Equal("F1", Property(Entities(slotPins[4], "ConnectorPin").Single(), "Name"));

                var board = Named(unit, "IOBoard_DS2680", "MultiIoBoard");
                var channelSet = Entities(board, "IOChannelSet").Single();
                Assert.Equal(new[] { "VoltageIn1", "VoltageIn2", "DigitalOut1", "DigitalOut2", "PowerSwitch1" }, Entities(channelSet, "IOChannel").Select(c => Property(c, "Name")));
                var angleUnit = Entities(Entities(board, "AngleUnitSet").Single(), "AngleUnit").Single();
                Assert.Equal("[0; 30000]", Property(angleUnit, "Speed360"));
                Assert.Equal("[0; 15000]", Property(angleUnit, "Speed720"));
                var bank = Named(Named(unit, "IOBoard_DS2672", "DigitalIoBoard"), "IOChannelSet", "Bank2");
                // Every channel of Bank2 has Bank property 2.
                Assert.All(Entities(bank, "IOChannel"), c => Assert.Equal("2", Property(c, "Bank")));

                // Seven channels across all systems, each directly inside an IOChannelSet entity,
                // and no property value starting with "Spare".
                var allChannels = systems.Descendants("Entity").Where(e => e.Attribute("type").Value == "IOChannel").ToArray();
                Assert.Equal(7, allChannels.Length);
                Assert.All(allChannels, c => Assert.Equal("IOChannelSet", c.Parent.Parent.Attribute("type").Value));
                Assert.DoesNotContain(systems.Descendants("Property"), p => p.Value.StartsWith("Spare"));
            }
        }

        [Fact]
        public void RenumbersChannelsAndNamesTheirPotentialRoles()
        {
            // name, DsNumber, CHANNEL_NUMBER, expected Number (null: not written), pin roles
            var cases = new[]
            {
                new { Name = "A", Ds = "2672", Number = 1, Expected = "1", Roles = "Signal" },
                new { Name = "B", Ds = "2672", Number = 4, Expected = "2", Roles = "Signal" },
                new { Name = "C", Ds = "2680", Number = 28, Expected = "28", Roles = "Signal" },
                new { Name = "D", Ds = "2680", Number = 29, Expected = "1", Roles = "Signal" },
                new { Name = "E", Ds = "2680", Number = 60, Expected = "2", Roles = "Signal" },
                new { Name = "F", Ds = "2680", Number = 153, Expected = "2", Roles = "Signal" },
                new { Name = "G", Ds = "2680", Number = 154, Expected = "1", Roles = "Signal" },
                new { Name = "H", Ds = "2671", Number = 5, Expected = (string)null, Roles = "Signal" },
                new { Name = "I", Ds = "2621", Number = 1, Expected = "1", Roles = "Signal Reference" },
                new { Name = "J", Ds = "2211", Number = 7, Expected = "7",
                      Roles = "Signal Reference PosLoad NegLoad ReferenceHigh SignalInternal ReferenceInternal PinA PinB PinC PinD VBat" }
            };
            // One HwChannel per case, carrying DsNumber in both Properties and topologyData, pin
            // X1,A plus the case index, and a Role element per role. Case B, index 1, gives
            // DsNumber 2672, CHANNEL_NUMBER 4 and pin X1,A1.
            var channels = string.Concat(cases.Select((c, i) => string.Format(
                "<HwChannel Name='{0}'><Properties DsNumber='{1}' CHANNEL_NUMBER='{2}'/><topologyData DsNumber='{1}'/>" +
                "<Pins><HwPin Name='X1,A{3}'/></Pins><PinRoles>{4}</PinRoles></HwChannel>",
                c.Name, c.Ds, c.Number, i, string.Concat(c.Roles.Split(' ').Select(r => "<Role>" + r + "</Role>")))));
            using (var run = new ExporterRun())
            {
                var application = run.CopySample();
                // The tree is unit U with DSNumber 4, holding IONode B with DSNumber 2211 and a
                // slot position. Its first channel, NoPins, has no Pins element.
                File.WriteAllText(run.InFolder("HardwareTopology.xml"),
                    "<ItemFile><Components><HardwareTopologyComponent><TreeRoots><HwItem Name='U' TreeItemType='Unit'>" +
                    "<position><DsPosition DSNumber='4'/></position><SubTreeItems><HwItem Name='B' TreeItemType='IONode'>" +
                    "<position><DsPosition DSNumber='2211'/></position><ModulePosition><SlotPosition/></ModulePosition>" +
                    "<SubTreeItems><HwChannel Name='NoPins'><Properties DsNumber='2211' CHANNEL_NUMBER='1'/><topologyData DsNumber='2211'/></HwChannel>" +
                    channels + "</SubTreeItems></HwItem></SubTreeItems></HwItem></TreeRoots>" +
                    "</HardwareTopologyComponent></Components></ItemFile>");
                run.Run(application, "-HideWindow", "Yes");
                Assert.Equal(0, run.ExitCode);

                var unit = Systems(run).Elements("Entity").Single();
                Assert.Equal("IOUnit_DS2703", (string)unit.Attribute("type"));
                // The channel without pins ahead of the others leaves their connector pins in place.
                Assert.Equal(cases.Length, Entities(Entities(unit, "Connector").Single(), "ConnectorPin").Length);
                // Keyed by channel name. A channel that is not written, like H, is absent and
                // expected as null.
                var written = unit.Descendants("Entity").Where(e => (string)e.Attribute("type") == "IOChannel").ToDictionary(c => Property(c, "Name"));
                foreach (var c in cases)
                {
                    // For 2672, number 4 becomes 2. For 2680, 28 stays 28, while 29, 60, 153 and
                    // 154 become 1, 2, 2 and 1. The 2621 and 2211 channels keep theirs.
                    Assert.Equal(c.Expected, written.ContainsKey(c.Name) ? Property(written[c.Name], "Number") : null);
                }
                // Each Potential entity of the channel, as the item values of its first property.
                string[][] Roles(string name) => Entities(written[name], "Potential").Select(p => p.Element("Property").Elements().Select(i => i.Value).ToArray()).ToArray();
                Assert.Equal(new[] { new[] { "Signal", "High reference" }, new[] { "Low reference" } }, Roles("I"));
                // J's twelve roles give one name each. For example, Reference becomes Low
                // reference, PosLoad becomes Load signal, and PinA to PinD become Signal, Signal
                // internal, High reference and Low reference.
                Assert.Equal(new[] { "Signal", "Low reference", "Load signal", "Load reference", "High reference", "Signal internal",
                    "Low reference internal", "Signal", "Signal internal", "High reference", "Low reference", "High reference" },
                    Roles("J").Select(r => r.Single()));
            }
        }
    }
}
