/*
 * FunctionLibrarySample is an xUnit class fixture: it exports the sample once with an unchanged
 * configuration. Every FunctionLibraryTests fact reads that one shared export instead of running
 * the exporter again, and the fixture disposes its ExporterRun. Its static helpers, imported with
 * using static, walk the export's Entity, Property and Relation elements by name and type. They
 * return null or an empty list where a property or relation is missing. Tests that need a changed
 * sample call Run with their own ExporterRun, a text replacement in Configuration.xml and extra
 * arguments. They then read either the export or, when a failing exit code is expected, the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static ApplicationDataExporter.Tests.FunctionLibrarySample;

namespace ApplicationDataExporter.Tests
{
    /// <summary>
    /// The sample exported once for the function library tests, and helpers to read an export.
    /// </summary>
    public sealed class FunctionLibrarySample : IDisposable
    {
        /// <summary>
        /// Held for the fixture's lifetime, so the export stays on disk until Dispose.
        /// </summary>
        private readonly ExporterRun run = new ExporterRun();

        public FunctionLibrarySample()
        {
            // Replacing "<ItemFile>" with itself leaves the configuration as it is, while reusing
            // the same run and exit code check.
            Root = Run(run, 0, "<ItemFile>", "<ItemFile>").Root;
        }

        public XElement Root { get; }

        /// <summary>
        /// The FunctionBlocks relation under the root, where the topology blocks are written.
        /// </summary>
        public XElement Topology => Rel(Root, "FunctionBlocks");

        public void Dispose() => run.Dispose();

        /// <summary>Exports a copy of the sample whose configuration has text replaced.</summary>
        internal static XDocument Run(ExporterRun run, int exitCode, string text, string replacement, params string[] arguments)
        {
            var application = run.CopySample();
            var configuration = Path.Combine(Path.GetDirectoryName(application), "Configuration.xml");
            // string.Replace changes every occurrence. When the text is absent, the file is
            // rewritten unchanged with no error.
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace(text, replacement));
            // The application path comes first, then "-HideWindow Yes", then the caller's
            // arguments such as -CustomFunctionDir.
            run.Run(new[] { application, "-HideWindow", "Yes" }.Concat(arguments).ToArray());
            Assert.Equal(exitCode, run.ExitCode);
            // A failed run has no export to read, so null is returned and the caller checks the
            // log instead.
            return exitCode == 0 ? run.Export() : null;
        }

        /// <summary>
        /// Casting a missing element to string gives null. If a property repeats, only the first
        /// counts.
        /// </summary>
        public static string P(XElement e, string name) => (string)e.Elements("Property").FirstOrDefault(p => (string)p.Attribute("name") == name);

        /// <summary>
        /// Unlike P, Single throws when the list property is missing or repeated.
        /// </summary>
        public static string[] Items(XElement e, string name) => e.Elements("Property").Single(p => (string)p.Attribute("name") == name).Elements("Item").Select(i => i.Value).ToArray();

        public static XElement Rel(XElement e, string name) => e.Elements("Relation").FirstOrDefault(r => (string)r.Attribute("name") == name);

        /// <summary>The entities in a relation of e.</summary>
        public static List<XElement> In(XElement e, string relation = "ToProvidedElements") => (Rel(e, relation)?.Elements("Entity") ?? Enumerable.Empty<XElement>()).ToList();

        /// <summary>
        /// Searches all descendants in document order and returns the first match, throwing if
        /// there is none. A null type matches any entity type.
        /// </summary>
        public static XElement Named(XElement e, string name, string type = "IOFunctionBlock") =>
            e.Descendants("Entity").First(x => P(x, "Name") == name && (type == null || (string)x.Attribute("type") == type));

        public static string[] Names(IEnumerable<XElement> entities) => entities.Select(x => P(x, "Name")).ToArray();

        /// <summary>
        /// Includes ports nested at any depth under e, in document order.
        /// </summary>
        public static string[] Ports(XElement e) => Names(e.Descendants("Entity").Where(x => (string)x.Attribute("type") == "SignalPort"));

        /// <summary>
        /// The type is the Name of the single entity in the ToTypes relation.
        /// </summary>
        public static string Type(XElement e) => P(In(e, "ToTypes").Single(), "Name");

        public static string Id(XElement e) => (string)e.Attribute("id");

        /// <summary>The id that the first entity reference in a relation of e refers to.</summary>
        public static string RefId(XElement e, string relation) => (string)Rel(e, relation)?.Element("EntityRef")?.Attribute("refId");
    }

    /// <summary>
    /// The fixture is built once for the class, so all facts share one export and must not change
    /// it.
    /// </summary>
    public class FunctionLibraryTests : IClassFixture<FunctionLibrarySample>
    {
        private readonly FunctionLibrarySample sample;

        public FunctionLibraryTests(FunctionLibrarySample sample)
        {
            this.sample = sample;
        }

        /// <summary>
        /// Looks only inside the topology relation, so a configuration entity of the same name is
        /// not found.
        /// </summary>
        private XElement Block(string name) => Named(sample.Topology, name);

        [Fact]
        public void FunctionBlocksAreExportedInTopology()
        {
            // Order matters below: blocks[0] is VoltageIn 1, [1] Digital Word In, [3] Lambda 1,
            // [4] the angular clock setup, [5] Engine, [7] Power Supply and [9] FlexRay 1.
            var blocks = sample.Topology.Elements("Entity").ToList();
            Assert.Equal(new[] { "VoltageIn 1", "Digital Word In", "Power Switch", "Lambda 1", "Angular Clock Setup of Engine", "Engine", "Current In", "Power Supply", "CAN 1", "FlexRay 1",
                "PWM Out Switch", "PWM Out LowSide", "PWM Out HighSide", "PWM Out PushPull", "CrankCam Out", "Wavetable Out", "Voltage Wavetable Out", "Gigalink 1", "Custom 1" }, Names(blocks));
            // The first block's type and voltage range, then the types of blocks[4] and blocks[5].
            Assert.Equal(new[] { "SmartHil_VoltageIn", "10 V", "Angular Clock Setup", "Engine Simulation Setup" }, new[] { Type(blocks[0]), P(blocks[0], "VoltageRange"), Type(blocks[4]), Type(blocks[5]) });
            var voltage = In(blocks[0]).First();
            Assert.Equal(new[] { "VoltIn", "SmartHil_VoltageIn" }, new[] { P(voltage, "ChannelType"), P(In(voltage).Single(), "SignalName") });
            Assert.Equal(new[] { "Signal", "Reference" }, Ports(voltage));
            // The bits are the elements of the first element provided by Digital Word In.
            var bits = In(In(blocks[1]).First());
            // The bit names, followed by the ports of the second bit.
            Assert.Equal(new[] { "Bit 1", "Bit 2", "Signal", "Load Reference" }, Names(bits).Concat(Ports(bits[1])));
            Assert.Equal(new[] { "Lambda Component", "Lambda Pump", "Lambda Nernst", "Lambda Resistor" }, Names(In(blocks[3]).Take(4)));
            // The channel's Parent is its Relation, and that relation's parent is the channel set.
            // That set is the resource provider the voltage element refers to.
            Assert.Equal(Id(Named(sample.Root, "VoltageIn1", "IOChannel").Parent.Parent), RefId(voltage, "ToAssignedResourceProvider"));
            // Of Lambda's first four elements only the second has a resource provider; of
            // FlexRay's first two, only the first.
            Assert.Equal(new[] { false, true, false, false, true, false }, In(blocks[3]).Take(4).Concat(In(blocks[9]).Take(2)).Select(c => RefId(c, "ToAssignedResourceProvider") != null));
            var request = In(blocks[5], "ToMasterApuRequests").Single();
            // The Engine block's single master APU request points at the provider written under
            // the angular clock setup block.
            Assert.Equal((string)In(blocks[4], "ToMasterApuProvider").Single().Attribute("id"), (string)Rel(request, "ToAssignedMasterApuProvider").Element("EntityRef").Attribute("refId"));
            // The Power Supply block's type and its single element share one name.
            Assert.Equal(new[] { "Power Supply Control", "Power Supply Control" }, new[] { Type(blocks[7]), P(In(blocks[7]).Single(), "Name") });
            // Timer 1 is not written anywhere in the export.
            Assert.DoesNotContain("Timer 1", Names(sample.Root.Descendants("Entity")));
        }

        [Fact]
        public void FunctionBlocksAreExportedInConfiguration()
        {
            var configuration = Rel(sample.Root, "ConfigurationElements");
            // CAN 1 appears in the configuration as an EntityRef to its topology id.
            Assert.Contains(Id(Block("CAN 1")), configuration.Elements("EntityRef").Select(r => (string)r.Attribute("refId")));
            // Three levels down from the VoltageIn 1 configuration block lies the element whose
            // IOChannelRequest is checked.
            var request = In(In(In(Named(configuration, "VoltageIn 1")).First()).Single()).Single(e => (string)e.Attribute("type") == "IOChannelRequest");
            Assert.Equal(new[] { "Voltage input", Id(Named(sample.Root, "VoltageIn1", "IOChannel")) }, new[] { P(request, "Name"), RefId(request, "ToAssignedIOChannels") });
            // Requests of one sub-element are joined by "," and sub-elements by "|". So "CTR1
            // channel A|CTR1 channel B" means that element has two sub-elements with one request
            // each.
            Func<XElement, string> requests = c => string.Join("|", In(c).Select(l => string.Join(",", Names(In(l).Where(e => (string)e.Attribute("type") == "IOChannelRequest")))));
            Assert.Equal(new[] { "", "Pump", "", "", "CTR1 channel A|CTR1 channel B", "" }, In(Named(configuration, "Lambda 1")).Take(4).Concat(In(Named(configuration, "FlexRay 1")).Take(2)).Select(requests));
            // In the configuration, the angular clock setup still carries its type relation.
            Assert.Equal("Angular Clock Setup", Type(Named(configuration, "Angular Clock Setup of Engine")));
            var crankCam = Named(configuration, "CrankCam Out");
            // CrankCam Out is written here as a full Entity with the topology id, holding a single
            // property and its engine setup relation.
            Assert.Equal((string)Block("CrankCam Out").Attribute("id"), (string)crankCam.Attribute("id"));
            Assert.Single(crankCam.Elements("Property"));
            var setup = In(crankCam, "ToEngineSetup").Single();
            Assert.Equal(new[] { "Engine", "Engine Simulation Setup" }, new[] { P(setup, "Name"), Type(setup) });
        }

        [Fact]
        public void FunctionsAreExported()
        {
            // The first provided element is skipped, so the functions start at CAN Configuration.
            var functions = In(Block("CAN 1")).Skip(1).ToList();
            // Reads the function names, then the elements of Transmit, the element under Status's
            // single child, and the block's provided events.
            Assert.Equal(new[] { "CAN Configuration", "Transmit", "Status", "TxData", "BusOff", "RxInterrupt" },
                Names(functions).Concat(Names(In(functions[1]))).Concat(Names(In(In(functions[2]).Single()))).Concat(Names(In(Block("CAN 1"), "ToProvidedEvents"))));
            Assert.Equal("FunctionPortConfiguration", (string)In(functions[0]).Single().Attribute("type"));
            // The Engine block provides just one function.
            Assert.Equal(new[] { "PistonPositions" }, Names(In(Block("Engine"))));

            var flexRay = Block("FlexRay 1");
            var elements = In(flexRay);
            // Each element is read as Name:type, so the two conditionings come before the three
            // function groups.
            Assert.Equal(new[] { "FR CTR1:SignalConditioning", "FR CTR2:SignalConditioning", "Global Functions:CommonFunctionsFunctionGroup", "CTR1:FlexRayControllerFunctionGroup", "CTR2:FlexRayControllerFunctionGroup" },
                elements.Select(e => P(e, "Name") + ":" + (string)e.Attribute("type")));
            Assert.Equal(new[] { "FR CTR1 ChA", "FR CTR1 ChB" }, Names(In(elements[0])));
            // Block properties are joined by "|" in the listed order, with the init modes already
            // translated.
            Assert.Equal("Enable reception only|Disable communication|Enable transmission only|Continue|Terminate|Abrupt|True|False|M1(controller), M2(buffer)|True",
                string.Join("|", new[] { "InitCyclicComModeChA", "InitCyclicComModeChB", "InitEventComModeChA", "DLVApplicationCommunicationTask", "DLVSynchronizationTask",
                    "StartupSyncMode", "InitialSyncServiceEnable", "InitialExecTasksWithSyncOnly", "Memberships", "ProvideMembershipStatusOutPorts" }.Select(p => P(flexRay, p))));
            Assert.Equal(new[] { "Membership 1/Enable", "Membership 1/Status", "Membership 2/Enable", "Wakeup trigger", "Send" },
                Items(elements[2], "MembershipsFunctionsGroup").Concat(Items(elements[3], "WakeupPatternAFunction")));
            // A null type lets Named match the task whatever its entity type, which is then
            // checked.
            Assert.Equal("SynchronizationTaskFunction", (string)Named(elements[2], "SynchronizationTask", null).Attribute("type"));
            Assert.Equal(new[] { "Membership 1", "Membership 2" }, Names(In(In(elements[2]).Last())));
            // The block's own events, then those of the CTR1 event group.
            Assert.Equal(new[] { "DeadlineViolationInterrupt", "CTR1", "CTR2", "CTR1: Com Cycle Start", "CTR1: Any Error Hook", "CTR1: Receive Pattern ChA" },
                Names(In(flexRay, "ToProvidedEvents")).Concat(Names(In(Named(flexRay, "CTR1", "EventGroup"), "ToProvidedEvents"))));
        }

        [Fact]
        public void ExtensionsAreExported()
        {
            // Two extension settings of PWM Out Switch, then the saturation setting of PWM Out
            // LowSide.
            Assert.Equal(new[] { "Use configured stop values", "User min/max value", "System min/max value" },
                new[] { P(Block("PWM Out Switch"), "StoppedStatusOutput"), P(Block("PWM Out Switch"), "IsSystemValuesSaturationEnabled"), P(Block("PWM Out LowSide"), "IsSystemValuesSaturationEnabled") });
            var voltage = In(Block("VoltageIn 1")).First();
            var filter = In(voltage, "ToDigitalFilters").Single();
            // Filter name, type, order and attenuation, followed by the coefficient items.
            Assert.Equal(new[] { "Anti-aliasing", "Butterworth", "2", "40", "0.25", "0.5", "0.25" },
                new[] { "Name", "FilterType", "Order", "StopbandAttenuation" }.Select(p => P(filter, p)).Concat(Items(filter, "Coefficients")));
            // Load connection of the voltage input's first element, against that of the current
            // input.
            Assert.Equal(new[] { "Use internal load", "Use external load" }, new[] { P(voltage, "LoadConnection"), P(In(Block("Current In")).First(), "LoadConnection") });

            var tables = In(Block("CrankCam Out"), "ToWavetables");
            // Two table names, then the second table's count, file and values.
            Assert.Equal(new[] { "Wavetable_0", "Wavetable_1", "2", "cam.wtd", "0.5", "1.5" },
                Names(tables).Concat(new[] { P(tables[1], "NumberOfValues"), P(tables[1], "Url") }).Concat(Items(tables[1], "Values")));
            var wavetableOut = Block("Wavetable Out");
            // The two wavetables' value counts, followed by the block's own, read with the same P
            // call.
            Assert.Equal(new[] { "5", "3", "5" }, In(wavetableOut, "ToWavetables").Concat(new[] { wavetableOut }).Select(t => P(t, "NumberOfValues")));
            var voltageTables = In(Block("Voltage Wavetable Out"), "ToWavetables");
            Assert.Equal(new[] { "4", "2", "4", "ramp.wtd", "0.5", "1.25" }, voltageTables.Concat(new[] { Block("Voltage Wavetable Out") }).Select(t => P(t, "NumberOfValues"))
                .Concat(new[] { P(voltageTables[1], "Url") }).Concat(Items(voltageTables[1], "Values")));

            var gigalink = In(Block("Gigalink 1")).Single();
            // Gigalink and channel numbers of the Gigalink element, then the current measurement
            // setting of the power switch's first element.
            Assert.Equal(new[] { "2", "5", "Enabled" }, new[] { P(gigalink, "GigalinkNumber"), P(gigalink, "ChannelNumber"), P(In(Block("Power Switch")).First(), "IsCurrentMeasurementRequired") });
            var custom = Block("Custom 1");
            // The last property of the custom block carries the custom attribute "true".
            Assert.Equal(new[] { "Fast", "2.5", "true" }, new[] { P(custom, "MyCustomFn:Mode"), P(custom, "MyCustomFn:Gain"), (string)custom.Elements("Property").Last().Attribute("custom") });
            Assert.Equal(new[] { "Function" }, In(custom).Select(e => (string)e.Attribute("type")));
        }

        /// <summary>
        /// Each row is a digital output block and its low, then high, reference potential,
        /// separated by a space.
        /// </summary>
        [Theory]
        [InlineData("PWM Out Switch", "Unused Individual")]
        [InlineData("PWM Out LowSide", "Ground Unused")]
        [InlineData("PWM Out HighSide", "Unused Shared")]
        [InlineData("CrankCam Out", "Unused VBat")]
        [InlineData("PWM Out PushPull", "Ground Shared")]
        [InlineData("Wavetable Out", "Individual Individual")]
        public void DigitalOutputsGetTheirReferencePotentials(string block, string potentials)
        {
            // The potentials are read from the block's first provided element.
            var conditioning = In(Block(block)).First();
            Assert.Equal(potentials, P(conditioning, "LowReferencePotential") + " " + P(conditioning, "HighReferencePotential"));
        }

        [Fact]
        public void CustomFunctionIsReadFromTheFolderGivenOnTheCommandLine()
        {
            using (var run = new ExporterRun())
            {
                // Drops BlockState="Unresolved" from Custom 1 and passes -CustomFunctionDir with
                // the stub folder under the repository root.
                var export = Run(run, 0, "\"Custom 1\" BlockState=\"Unresolved\"", "\"Custom 1\"",
                    "-CustomFunctionDir", Path.Combine(ExporterRun.RepositoryRoot, "stubs", "sample", "customfunctions"));
                // The block's first two elements are its conditionings, each with its own ports.
                var conditionings = In(Named(export.Root, "Custom 1")).Take(2).ToList();
                Assert.Equal(new[] { "MyCustomFn_1", "MyCustomFn_2" }, Names(conditionings));
                Assert.Equal(new[] { "Input 1", "Input 2", "Input reference" }, Ports(conditionings[0]));
                Assert.Equal(new[] { "Output 1" }, Ports(conditionings[1]));
            }
        }

        /// <summary>
        /// Each row edits the configuration text and gives the start of the expected log message.
        /// The edits are a Chebyshev filter, the Nernst channel mapped to #hwChSpareIn1, and a
        /// stray block under ExistingBlocks.
        /// </summary>
        [Theory]
        [InlineData("value=\"Butterworth\"", "value=\"Chebyshev\"", "Unsupported/unknown digital filter type!")]
        [InlineData("Name=\"Nernst\"", "Name=\"Nernst\" MappedChannel=\"#hwChSpareIn1\"", "No hardware channelset was found that could be referenced!")]
        [InlineData("<ExistingBlocks>", "<ExistingBlocks><FunctionBlock Name=\"Stray\" Parent=\"#flTypePwmOut\"/>", "FunctionBlock is not part of the configuration")]
        public void FunctionLibraryFaultsEndTheExport(string text, string replacement, string message)
        {
            using (var run = new ExporterRun())
            {
                // Run returns null here, so only the exit code and the log are checked.
                Run(run, ExporterRun.MinusOne, text, replacement);
                Assert.StartsWith(message, File.ReadAllText(run.InFolder("ApplicationDataExporter.log")));
            }
        }
    }
}
