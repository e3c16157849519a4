/*
 * The sample application's export is made once, lazily, and shared by the model and task tests
 * through ModelSample's static Root, while ExportChanged copies the sample, lets a callback edit
 * one item file and exports that copy for tests needing a variant. The reading helpers walk the
 * export's XML, where an entity holds Property children and Relation children told apart by their
 * name attribute, and a reference holds a refId equal to an entity's id attribute. ModelTests
 * checks the packages, the attached port tree, the port blocks, the communication package and a
 * link of the plain export, then a variant with a spare port added and a link removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static ApplicationDataExporter.Tests.ModelSample;

namespace ApplicationDataExporter.Tests
{
    /// <summary>The sample's export, made once for the model and task tests, and reading helpers.</summary>
    internal static class ModelSample
    {
        /// <summary>
        /// The edit does nothing, so Root is the export of the unchanged sample; Lazy builds it on
        /// the first read of Root, and every test reading Root shares the same element, so none of
        /// them may change it.
        /// </summary>
        private static readonly Lazy<XElement> Sample = new Lazy<XElement>(() => ExportChanged("ModelTopology.xml", document => { }));

        public static XElement Root => Sample.Value;

        /// <summary>Exports a copy of the sample whose item file was changed by edit.</summary>
        public static XElement ExportChanged(string itemFile, Action<XDocument> edit)
        {
            // The run is disposed when this block ends, but the returned element is an in-memory
            // tree, so it stays readable.
            using (var run = new ExporterRun())
            {
                var application = run.CopySample();
                // itemFile names a file in the copied application's folder, e.g.
                // "ModelTopology.xml".
                var path = Path.Combine(Path.GetDirectoryName(application), itemFile);
                var document = XDocument.Load(path);
                edit(document);
                // Saving back before Run is what makes the exporter read the edited file.
                document.Save(path);
                run.Run(application, "-HideWindow", "Yes");
                // A nonzero exit code fails the calling test here, before any export is read.
                Assert.Equal(0, run.ExitCode);
                return run.Export().Root;
            }
        }

        /// <summary>
        /// Yields the children of every Relation named name in document order; no such relation
        /// gives an empty sequence.
        /// </summary>
        public static IEnumerable<XElement> Rel(XElement e, string name) => e.Elements("Relation").Where(r => (string)r.Attribute("name") == name).Elements();

        /// <summary>
        /// Null when no Property has that name, since casting a null XElement to string gives null.
        /// </summary>
        public static string Prop(XElement e, string name) => (string)e.Elements("Property").FirstOrDefault(p => (string)p.Attribute("name") == name);

        /// <summary>
        /// Values only, without names, so tests compare them by position, e.g.
        /// "CtrlToPlant|Non-blocking".
        /// </summary>
        public static string Props(XElement e) => string.Join("|", e.Elements("Property").Select(p => p.Value));

        public static string Typed(XElement e) => (string)e.Attribute("type") + "|" + Props(e);

        /// <summary>
        /// Single throws when no entity or more than one below scope has both this type and this
        /// Name, so a duplicate name fails the test.
        /// </summary>
        public static XElement Entity(XElement scope, string type, string name) => scope.Descendants("Entity").Single(e => (string)e.Attribute("type") == type && Prop(e, "Name") == name);

        public static string[] Names(IEnumerable<XElement> entities) => entities.Select(e => Prop(e, "Name")).ToArray();

        /// <summary>
        /// Reads the Id property, unlike Id below, which reads the id attribute that references
        /// point to.
        /// </summary>
        public static string[] Ids(IEnumerable<XElement> entities) => entities.Select(e => Prop(e, "Id")).ToArray();

        public static string Id(XElement e) => (string)e.Attribute("id");

        public static string[] Refs(IEnumerable<XElement> references) => references.Select(r => (string)r.Attribute("refId")).ToArray();
    }

    public class ModelTests
    {
        [Fact]
        public void ExportsTheModelsWithTheirPortsAndCommunicationPackages()
        {
            var application = Rel(Root, "ExecutableApplications").Single();
            Assert.Equal(@"C:\Sample\Components\Sample.mcd|.\Components\Sample.mcd", Props(application));
            // The unresolved blocks root is no package.
            var packages = Rel(application, "ToExecutableApplicationComponents").ToArray();
            Assert.Equal(new[] { "CtrlModel", "PlantModel" }, Names(packages));
            var ctrl = packages[0];
            Assert.Equal(@"CtrlModel_1|CtrlModel|Model|Components\CtrlModel|False", Props(ctrl));
            Assert.Equal(@"SimulinkModel|C:\Sample\Components\CtrlModel\CtrlModel.slx|.\Components\CtrlModel\CtrlModel.slx|ctrl_init|False", Typed(Rel(ctrl, "ToSimulinkModel").Single()));

            // Blocks with only trigger event or other ports, and subsystems with no port below, are
            // left out, and so is the port removed from the system.
            var attached = Rel(ctrl, "ToAttachedPorts").ToArray();
            // Controller is a subsystem: its port sits two groups further down, under Inner and
            // then the Outputs block.
            Assert.Equal(new[] { "Inputs", "Parameters", "Controller" }, Names(attached));
            Assert.Equal(new[] { "Speed|Interface", "SpeedTest|InterfaceBist", "Mode|Interface" }, Rel(attached[0], "ToAttachedPorts").Select(Props));
            Assert.Equal("ConfigurationPort|Gain|Configuration|double|2.5", Typed(Rel(attached[1], "ToAttachedPorts").Single()));
            var inner = Rel(attached[2], "ToAttachedPorts").Single();
            Assert.Equal("ModelInterfaceGroup|Inner", Typed(inner));
            var outputs = Rel(inner, "ToAttachedPorts").Single();
            Assert.Equal("Outputs|CtrlModel_1", Props(outputs));
            Assert.Equal("Valve|Interface", Props(Rel(outputs, "ToAttachedPorts").Single()));
            Assert.Equal(new[] { "PlantIO" }, Names(Rel(packages[1], "ToAttachedPorts")));

            // The top-level ModelPortBlocks relation references all four blocks in this order, the
            // nested Outputs block included.
            var blocks = new[] { "Inputs", "Parameters", "Outputs", "PlantIO" }.Select(n => Id(Entity(Root, "ModelPortBlock", n)));
            Assert.Equal(blocks, Refs(Rel(Root, "ModelPortBlocks")));

            // Of the bundle only the block with a resolved link is referenced; the empty bundle is left out.
            var package = Rel(Root, "CommunicationPackages").Single();
            Assert.Equal("CtrlToPlant|Non-blocking", Props(package));
            // Only the Inputs block of the bundle is referenced.
            Assert.Equal(new[] { Id(attached[0]) }, Refs(Rel(package, "ToModelCommunicationBlocks")));

            var ports = string.Join(",", new[] { "SpeedOut", "Speed" }.Select(n => Id(Entity(Root, "ModelPort", n))));
            // Ids are joined in connection order, so the link must run from SpeedOut to Speed.
            Assert.Contains(ports, Rel(Root, "SoftwareLinks").Select(l => string.Join(",", Refs(Rel(l, "ToConnectedPorts")))));
        }

        [Fact]
        public void SubsystemsNeedAPortBelowAndBundlesABlockWithAResolvedLink()
        {
            var changed = ExportChanged("ModelTopology.xml", document =>
            {
                // Gives the spare block a port and drops the link whose inner port is PlantSpeed,
                // the one the bundle's block relied on.
                var spareBlock = document.Descendants("ModelBlock").Single(b => (string)b.Attribute("key") == "mdlBlkCtrlSpare");
                spareBlock.Element("OuterPorts").Add(new XElement("ModelPort", new XAttribute("Name", "SpareIn"), new XAttribute("BlockType", "Interface")));
                document.Descendants("Link").Single(l => (string)l.Attribute("InnerPort") == "#mdlPortPlantSpeed").Remove();
            });

            // One port three levels down makes both subsystems above it written.
            var ctrl = Entity(changed, "ImplementationPackage", "CtrlModel");
            Assert.Equal(new[] { "Inputs", "Parameters", "Controller", "Spare" }, Names(Rel(ctrl, "ToAttachedPorts")));
            // Spare holds Deeper, which holds the SpareTrigger block with the new port.
            var deeper = Rel(Entity(ctrl, "ModelInterfaceGroup", "Spare"), "ToAttachedPorts").Single();
            var block = Rel(deeper, "ToAttachedPorts").Single();
            Assert.Equal("Deeper|SpareTrigger", Prop(deeper, "Name") + "|" + Prop(block, "Name"));
            Assert.Equal(new[] { "SpareIn" }, Names(Rel(block, "ToAttachedPorts")));

            // Without a resolved link no block of the bundle qualifies, so no package is written.
            Assert.Empty(Rel(changed, "CommunicationPackages"));
        }
    }
}
