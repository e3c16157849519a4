using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static ApplicationDataExporter.Tests.ModelSample;

namespace ApplicationDataExporter.Tests
{
    /// <summary>The sample exported plainly and with -MigrateObsoleteCabs Yes.</summary>
    public sealed class LinksSample : IDisposable
    {
        private readonly ExporterRun plain = new ExporterRun(), migrate = new ExporterRun();

        public LinksSample()
        {
            Plain = Export(plain);
            Migrate = Export(migrate, "-MigrateObsoleteCabs", "Yes");
        }

        public XElement Plain { get; }

        public XElement Migrate { get; }

        private static XElement Export(ExporterRun run, params string[] arguments)
        {
            run.Run(new[] { run.CopySample(), "-HideWindow", "Yes" }.Concat(arguments).ToArray());
            Assert.Equal(0, run.ExitCode);
            return run.Export().Root;
        }

        public void Dispose()
        {
            plain.Dispose();
            migrate.Dispose();
        }
    }

    public class LinksTests : IClassFixture<LinksSample>
    {
        private readonly LinksSample sample;

        public LinksTests(LinksSample sample)
        {
            this.sample = sample;
        }

        /// <summary>
        /// Type and name of an entity or of the entity a reference refers to, followed by what
        /// encompasses it; an entity without a name of its own (an identifying chain) with all names in it.
        /// </summary>
        private static string Describe(XElement root, XElement e)
        {
            if (e.Name == "EntityRef")
            {
                e = root.Descendants("Entity").First(x => (string)x.Attribute("id") == (string)e.Attribute("refId"));
            }
            var type = (string)e.Attribute("type") + " ";
            if (Prop(e, "Name") == null)
            {
                return type + string.Join("/", e.Descendants("Property").Where(p => (string)p.Attribute("name") == "Name").Select(p => p.Value));
            }
            return type + Prop(e, "Name") + string.Concat(Rel(e, "ToEncompassingPort").Select(p => "<" + Describe(root, p)));
        }

        private static string Links(XElement root, string relation) =>
            string.Join(" | ", Rel(root, relation).Select(l => string.Join(">", Rel(l, "ToConnectedPorts").Select(p => Describe(root, p)))));

        private static string View(XElement root, XElement e) => Describe(root, e) + "[" + string.Join(", ",
            Rel(e, "ToProvidedElements").Select(g => View(root, g)).Concat(Rel(e, "ToReferencedElements").Select(p => Describe(root, p)))) + "]";

        [Fact]
        public void ConfigurationElementsAndWorkingViewsOfTheSample()
        {
            var root = sample.Plain;
            // Each section's configuration mode in turn: devices, function library, models, communication packages.
            var elements = Rel(root, "ConfigurationElements").Select(e => Describe(root, e)).ToList();
            var order = new[] { "DeviceBlock Ecu1", "DevicePort Drive<DeviceBlock Actuator1", "IOFunctionBlock CAN 1", "ModelPortBlock Outputs", "ModelPort Valve", "CommunicationPackage CtrlToPlant" }
                .Select(e => elements.IndexOf(e)).ToArray();
            Assert.DoesNotContain(-1, order);
            Assert.Equal(order.OrderBy(i => i), order);

            // The disabled TxEnable port, the obsolete Brake port and blocks of other types are left out.
            Assert.Equal(new[]
            {
                "WorkingViewGroup System[WorkingView Signal Path[DevicePort Out, SignalPort Signal, FunctionPort TxData, ModelPort Valve, " +
                    "SignalConditioning Gigalink 1/Gigalink, LogicalSignal Angular Clock Setup of Engine/Angular Clock Setup, " +
                    "LogicalSignal Power Supply/Power Supply Control], WorkingViewGroup Archive[]]",
                "WorkingView Plant[ModelPort SpeedOut]",
                "WorkingView Engine[LogicalSignal Angular Clock Setup of Engine/Angular Clock Setup]"
            }, Rel(root, "WorkingViews").Select(v => View(root, v)));
            // Every entity, an identifying chain's too, carries an id of its own.
            Assert.All(root.Descendants("Entity"), e => Assert.NotNull(e.Attribute("id")));
        }

        /// <summary>
        /// Left out on both runs: lnkRxEventValve (event port), lnkCurrentSpeedOut (inner port on an
        /// unresolved block), both of whose ports are exported, and the FlexRay configuration link
        /// (disabled model port, which identification could not find). Not exported, so written only
        /// with migrate: lnkPwmBrake (the device port is identified with its block) and lnkBusOffOld
        /// (the model port removed from the system identifies nothing, so only the inner port).
        /// </summary>
        [Theory]
        [InlineData(false,
            "SignalPort Signal>DevicePort Out | SignalPort Switch Signal>DevicePort Drive<DeviceBlock Actuator1",
            "FunctionPort TxData>ModelPort Valve | ModelPort SpeedOut>ModelPort Speed")]
        [InlineData(true,
            "SignalPort Signal>DevicePort Out | SignalPort Switch Signal>DevicePort Drive<DeviceBlock Actuator1 | SignalPort Signal>DevicePort Brake<DeviceBlock Actuator1",
            "FunctionPort TxData>ModelPort Valve | FunctionPort BusOff | ModelPort SpeedOut>ModelPort Speed")]
        public void LinksLeaveOutEventDisabledUnresolvedAndUnexportedPorts(bool migrate, string logicalElectrical, string software)
        {
            var root = migrate ? sample.Migrate : sample.Plain;
            Assert.Equal(logicalElectrical, Links(root, "LogicalElectricalLinks"));
            Assert.Equal(software, Links(root, "SoftwareLinks"));
        }

        [Fact]
        public void WithoutConfigurationOnlyTheWorkingViewsAreWritten()
        {
            using (var run = new ExporterRun())
            {
                // No Configuration item (nor the model, whose tasks the configuration holds); a link
                // between two exported device ports is collected all the same.
                var application = run.CopySample();
                var document = XDocument.Load(application);
                document.Descendants("item").Where(i => (string)i.Element("Name") == "Configuration" || (string)i.Element("Name") == "Model Topology").Remove();
                document.Save(application);
                var devices = XDocument.Load(run.InFolder("DeviceTopology.xml"));
                devices.Root.Add(new XElement("Links", new XElement("Link", new XAttribute("InnerPort", "#devSensor1Out"), new XAttribute("OuterPort", "#devEcu1SensorIn"))));
                devices.Save(run.InFolder("DeviceTopology.xml"));

                run.Run(application, "-HideWindow", "Yes");

                Assert.Equal(0, run.ExitCode);
                var relations = run.Export().Root.Elements("Relation").ToList();
                Assert.Equal("WorkingViews", (string)relations.Last().Attribute("name"));
                Assert.Empty(relations.Last().Elements());
                Assert.DoesNotContain(relations, r => new[] { "ConfigurationElements", "LogicalElectricalLinks", "SoftwareLinks" }.Contains((string)r.Attribute("name")));
            }
        }
    }
}
