using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using torneTec.ConfigurationDesk.ApplicationDataExporter;
using torneTec.HostCoreServer.ApplicationFrame;
using torneTec.HostCoreServer.SystemConfiguration;
using Xunit;
using Exporter = torneTec.ConfigurationDesk.ApplicationDataExporter.ApplicationDataExporter;

namespace ApplicationDataExporter.Tests
{
    [Collection("MappingDocument")]
    public class DeviceTests
    {
        [Fact]
        public void ExportsTheDeviceTopologyOfTheSample()
        {
            using (var run = new ExporterRun())
            {
                run.Run(run.CopySample(), "-HideWindow", "Yes");
                Assert.Equal(0, run.ExitCode);

                // The replacement block Actuator1 is left out of the topology.
                var blocks = Relation(run.Export().Root, "ResolvedDeviceBlocks").Elements().ToList();
                Assert.Equal(new[] { "Sensor1", "Ecu1" }, blocks.Select(Name));
                Assert.Equal("Ecu", Property(blocks[1], "DeviceType"));
                var topology = Relation(blocks[0], "ToProviders").Element("Entity");
                Assert.Equal("Device Topology", Name(topology));
                Assert.Equal(Id(topology), RefId(Relation(blocks[1], "ToProviders")));

                var sensorPins = Relation(blocks[0], "ToProvidedPins");
                var ecuPins = Relation(blocks[1], "ToProvidedPins");
                var x1Pins = Relation(Entity(ecuPins, "DeviceConnector", "X1"), "ToProvidedPins");
                Assert.Equal(new[] { "1", "2", "3" }, x1Pins.Elements().Where(e => (string)e.Attribute("type") == "DevicePin").Select(Name));
                Assert.Equal(new[] { "DeviceConnector X1", "DevicePin GND" }, ecuPins.Elements().Select(e => (string)e.Attribute("type") + " " + Name(e)));

                // The replacement port Spare is left out; the group holds its port.
                var ecuPorts = Relation(blocks[1], "ToProvidedPorts");
                Assert.Equal(new[] { "Bus", "Supply", "Ground", "SensorIn" }, ecuPorts.Elements().Select(Name));
                var canH = Entity(Relation(Entity(ecuPorts, "DevicePortGroup", "Bus"), "ToProvidedElements"), "DevicePort", "CAN_H");
                Assert.Equal(Id(Entity(x1Pins, "DevicePin", "3")), RefId(Relation(canH, "ToAssignedPins")));
                Assert.Equal("2.5", Property(Entity(ecuPorts, "DevicePort", "Supply"), "MaxCurrent"));
                var color = Entity(ecuPorts, "DevicePort", "SensorIn").Elements("Property").Single(p => (string)p.Attribute("name") == "Color");
                Assert.Equal("red", color.Value);
                Assert.Equal("true", (string)color.Attribute("custom"));

                // Out (rule of type Sensor) references Ground of the later block Ecu1.
                var output = Entity(Relation(blocks[0], "ToProvidedPorts"), "DevicePort", "Out");
                Assert.Equal("0..5", Property(output, "VoltageRange"));
                Assert.Equal(Id(Entity(ecuPorts, "DevicePort", "Ground")), Id(Relation(output, "ToReferencedPorts").Element("Entity")));
                Assert.Equal(Id(Entity(sensorPins, "DevicePin", "1")), RefId(Relation(output, "ToAssignedPins")));
            }
        }

        [Fact]
        public void ConfigurationModeAddsTheConfiguredDeviceElements()
        {
            using (var run = new ExporterRun())
            {
                run.Run(run.CopySample(), "-HideWindow", "Yes");
                var root = run.Export().Root;
                var names = Relation(root, "ResolvedDeviceBlocks").Descendants("Entity").GroupBy(Id).ToDictionary(g => g.Key, g => Name(g.First()));

                var elements = Relation(root, "ConfigurationElements").Elements().ToList();
                var device = elements.Select(e => e.Name.LocalName == "EntityRef"
                        ? (names.ContainsKey((string)e.Attribute("refId")) ? "ref " + names[(string)e.Attribute("refId")] : null)
                        : ((string)e.Attribute("type")).StartsWith("Device") ? (string)e.Attribute("type") + " " + Name(e) : null)
                    .Where(d => d != null);
                Assert.Equal(new[] { "ref Ecu1", "ref Bus", "ref CAN_H", "ref Supply", "DevicePort Spare", "DeviceBlock Actuator1", "DevicePort Drive" }, device);

                var spare = elements.Single(e => Name(e) == "Spare");
                Assert.Equal(names.Single(n => n.Value == "Ecu1").Key, RefId(Relation(spare, "ToEncompassingPort")));
                var actuator = elements.Single(e => Name(e) == "Actuator1");
                Assert.Equal("true", (string)Relation(actuator, "DeviceBlocks").Attribute("identifying"));
                Assert.Equal("Actuator", Property(actuator, "DeviceType"));
                var drive = elements.Single(e => Name(e) == "Drive");
                Assert.Equal("8", Property(drive, "MaxCurrent"));
                Assert.Equal(Id(actuator), RefId(Relation(drive, "ToEncompassingPort")));
            }
        }

        [Fact]
        public void PortOfABlockWithoutDeviceTypeEndsTheExport()
        {
            using (var run = new ExporterRun())
            {
                var application = run.CopySample();
                var file = run.InFolder("DeviceTopology.xml");
                var topology = XDocument.Load(file);
                topology.Descendants("DeviceType").First().Name = "Variant";
                topology.Save(file);

                run.Run(application, "-HideWindow", "Yes");

                Assert.Equal(ExporterRun.MinusOne, run.ExitCode);
                Assert.StartsWith("Device block of port has no type", File.ReadAllText(run.InFolder("ApplicationDataExporter.log")));
            }
        }

        [Fact]
        public void RecordsEveryDevicePinAndCollectsPortLinks()
        {
            using (var run = new ExporterRun())
            {
                var application = new CoreApplicationClass { DeviceTopologyFileName = "DeviceTopology.xml" };
                application.SetApplicationAbsDirPath(EApplicationDirTypes.EAppDirType_DeviceTopology, Path.Combine(ExporterRun.RepositoryRoot, "stubs", "sample"));
                application.Load();
                var configuration = (ISystemConfiguration)application.SystemConfigurationComp;
                var ports = configuration.GetComponent(ComponentType.DeviceTopology).TreeRoots[0].ExistingBlocks.SelectMany(b => b.InnerPorts.Cast<IPort>()).ToList();
                var link = new Link { InnerPort = ports.First(p => p.Name == "Out"), OuterPort = ports.First(p => p.Name == "SensorIn") };
                link.InnerPort.Links.Add(link);
                var mapping = new XmlDocument();
                typeof(Exporter).GetMethod("InitializeParsingFile", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { mapping, "MappingRule.xml" });
                typeof(Exporter).GetProperty("MappingDocument").SetValue(null, mapping);

                var data = new ExportData(configuration, run.InFolder("Device.xml"), false);
                DeviceExport.ExportTopology(data);
                data.Save();

                Assert.Equal(new[] { @"Sensor1\1", @"Sensor1\2", @"Ecu1\X1\1", @"Ecu1\X1\2", @"Ecu1\X1\3", @"Ecu1\GND" }, data.DevicePins.Keys);
                Assert.Equal(new ILink[] { link }, data.LogicalElectricalLinks);
            }
        }

        private static XElement Relation(XElement element, string name)
        {
            return element.Elements("Relation").Single(r => (string)r.Attribute("name") == name);
        }

        private static XElement Entity(XElement relation, string type, string name)
        {
            return relation.Elements("Entity").Single(e => (string)e.Attribute("type") == type && Name(e) == name);
        }

        private static string Property(XElement entity, string name)
        {
            return entity.Elements("Property").Where(p => (string)p.Attribute("name") == name).Select(p => p.Value).SingleOrDefault();
        }

        private static string Name(XElement entity)
        {
            return Property(entity, "Name");
        }

        private static string Id(XElement entity)
        {
            return (string)entity.Attribute("id");
        }

        private static string RefId(XElement relation)
        {
            return (string)relation.Element("EntityRef").Attribute("refId");
        }
    }
}
