using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using torneTec.ConfigurationDesk.ApplicationDataExporter;
using Xunit;
using Exporter = torneTec.ConfigurationDesk.ApplicationDataExporter.ApplicationDataExporter;

namespace ApplicationDataExporter.Tests
{
    [Collection("MappingDocument")]
    public class CommandLineTests
    {
        private static readonly string[] Hidden = { "-HideWindow", "Yes" };

        /// <summary>
        /// Writes an application file naming the given item files (name, file, name, file, ...) in
        /// one folder.
        /// </summary>
        private static string WriteApplication(string file, string itemPath, params string[] nameAndFile)
        {
            var items = new XElement("item");
            for (int i = 0; i < nameAndFile.Length; i += 2)
            {
                items.Add(new XElement("item", new XElement("Name", nameAndFile[i]),
                    new XElement("item", new XElement("Name", nameAndFile[i + 1]), new XElement("Path", itemPath))));
            }
            new XElement("Root", new XElement("application", items)).Save(file);
            return file;
        }

        [Fact]
        public void ProjectListExportsItsApplicationsOfType3()
        {
            using (var run = new ExporterRun())
            {
                run.CopySample("a");
                run.CopySample("b");
                run.CopySample("c");
                Directory.CreateDirectory(run.InFolder("lists"));
                Func<string, string, XElement> entry = (path, type) => new XElement("application",
                    new XElement("Name", "Sample.application"), new XElement("Path", path), new XElement("ApplicationType", type));
                var list = run.InFolder("lists", "Project.xml");
                new XElement("Root", new XElement("ProjectApplication", new XElement("applications",
                    entry("../a", "3"), entry(run.InFolder("b"), "3"), entry("../c", "2"), entry("../missing", "3")))).Save(list);

                run.Run(new[] { list }.Concat(Hidden).ToArray());

                Assert.Equal(0, run.ExitCode);
                Assert.True(File.Exists(run.InFolder("a", "Sample.xml")));
                Assert.True(File.Exists(run.InFolder("b", "Sample.xml")));
                Assert.False(File.Exists(run.InFolder("c", "Sample.xml")));
                Assert.Contains("Cannot load application from file '" + run.InFolder("missing", "Sample.application") + "': File not found", run.Error);
            }
        }

        [Fact]
        public void OutputDirTakesTheExport()
        {
            using (var run = new ExporterRun())
            {
                var application = run.CopySample("app");
                Directory.CreateDirectory(run.InFolder("out"));

                run.Run(new[] { application, "-OutputDir", run.InFolder("out") }.Concat(Hidden).ToArray());

                Assert.Equal(0, run.ExitCode);
                Assert.Equal("Exchange", run.Export(Path.Combine("out", "Sample.xml")).Root.Name.LocalName);
                Assert.False(File.Exists(run.InFolder("app", "Sample.xml")));
                Assert.True(File.Exists(run.InFolder("app", "Configuration.xml")));
            }
        }

        [Theory]
        [InlineData("No", false)]
        [InlineData("No", true)]
        [InlineData("Yes", false)]
        public void KeepOldFilesNoBacksUpAndDeletesTheItemFilesYesKeepsThem(string keep, bool relativeName)
        {
            using (var run = new ExporterRun())
            {
                var sample = run.CopySample(Path.Combine("app", "items"));
                var application = run.InFolder("app", "Sample.application");
                File.WriteAllText(application, File.ReadAllText(sample).Replace("<Path>.</Path>", "<Path>items</Path>"));
                File.Delete(sample);
                var itemFiles = Directory.GetFiles(run.InFolder("app", "items")).Select(Path.GetFileName).OrderBy(f => f).ToList();

                var arguments = new[] { relativeName ? Path.Combine("app", "Sample.application") : application, "-KeepOldFiles", keep }.Concat(Hidden).ToArray();
                run.Run(arguments);

                Assert.Equal(0, run.ExitCode);
                Assert.True(File.Exists(run.InFolder("app", "Sample.xml")));
                var backup = run.InFolder("app", "Sample.migrationbackup.zip");
                if (keep == "Yes")
                {
                    Assert.False(File.Exists(backup));
                    Assert.Equal(itemFiles.Count, Directory.GetFiles(run.InFolder("app", "items")).Length);
                    return;
                }
                using (var zip = new ZipFile(backup))
                {
                    Assert.Equal(itemFiles.Select(f => "items/" + f), zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
                }
                Assert.False(Directory.Exists(run.InFolder("app", "items")));
                Assert.True(File.Exists(application));

                // A second run finds no item file and keeps the backup of the first.
                run.Run(arguments);
                using (var zip = new ZipFile(backup))
                {
                    Assert.Equal(itemFiles.Count, zip.Count);
                }
            }
        }

        [Fact]
        public void CustomFunctionDirIsKeptAsUserSetting()
        {
            using (var run = new ExporterRun())
            {
                var application = run.CopySample();
                Func<string> setting = () => XDocument.Load(run.SettingsFile).Root.Elements("Entry")
                    .Single(e => (string)e.Attribute("Section") == @"Options\User_Default\CustomFunction\SearchDir" && (string)e.Attribute("Key") == "Dir01").Value;

                run.Run(new[] { application, "-CustomFunctionDir", run.InFolder("custom") }.Concat(Hidden).ToArray());
                Assert.Equal(0, run.ExitCode);
                Assert.Equal(run.InFolder("custom"), setting());

                run.Run(new[] { application }.Concat(Hidden).ToArray());
                Assert.Equal(0, run.ExitCode);
                Assert.Equal(run.InFolder("custom"), setting());
            }
        }

        [Fact]
        public void WithoutHideWindowTheWindowIsShownAndTheExportRuns()
        {
            using (var run = new ExporterRun())
            {
                run.Run(run.CopySample());

                Assert.Equal(0, run.ExitCode);
                Assert.Equal("Exchange", run.Export().Root.Name.LocalName);
            }
        }

        [Fact]
        public void MigrateObsoleteCabsExportsObsoletePorts()
        {
            using (var run = new ExporterRun())
            {
                File.WriteAllText(run.InFolder("Configuration.xml"), "<ItemFile><WorkingViews><WorkingView Name='View'><Ports>" +
                    "<DevicePort Name='OldPort' PortState='Obsolete'><Parent><DeviceBlock Name='D1'/></Parent></DevicePort>" +
                    "</Ports></WorkingView></WorkingViews></ItemFile>");
                var application = WriteApplication(run.InFolder("App.application"), ".", "Configuration", "Configuration.xml");

                run.Run(new[] { application }.Concat(Hidden).ToArray());
                Assert.Equal(0, run.ExitCode);
                Assert.DoesNotContain("OldPort", run.Export("App.xml").ToString());

                run.Run(new[] { application, "-MigrateObsoleteCabs", "Yes" }.Concat(Hidden).ToArray());
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("OldPort", run.Export("App.xml").ToString());
            }
        }

        [Fact]
        public void MistakesEndWithTheirMessageAndExitCode()
        {
            using (var run = new ExporterRun())
            {
                run.Run(new[] { run.InFolder("Missing.application") }.Concat(Hidden).ToArray());
                Assert.Equal(2, run.ExitCode);
                Assert.Contains("File '" + run.InFolder("Missing.application") + "' not found", run.Error);

                File.WriteAllText(run.InFolder("Text.application"), "not XML");
                run.Run(new[] { run.InFolder("Text.application") }.Concat(Hidden).ToArray());
                Assert.Equal(4, run.ExitCode);
                Assert.Contains("Error in file '" + run.InFolder("Text.application") + "'", run.Error);

                File.WriteAllText(run.InFolder("Other.xml"), "<Root><Other/></Root>");
                run.Run(new[] { run.InFolder("Other.xml") }.Concat(Hidden).ToArray());
                Assert.Equal(ExporterRun.MinusOne, run.ExitCode);
                Assert.Contains("Unable to interpret file '" + run.InFolder("Other.xml") + "' as XML document: ", run.Error);

                var partial = run.CopySample("partial");
                File.Delete(run.InFolder("partial", "DeviceTopology.xml"));
                run.Run(new[] { partial }.Concat(Hidden).ToArray());
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Item Device Topology file not found", run.Error);
                Assert.True(File.Exists(run.InFolder("partial", "Sample.xml")));

                // A device type with no DevicePort rule.
                File.WriteAllText(run.InFolder("Devices.xml"), "<ItemFile><Components><DeviceTopology><TreeRoots><TreeItem Name='Devices'><ExistingBlocks>" +
                    "<DeviceBlock Name='D1'><ConfigData><DeviceAttributes DeviceType='TypeWithoutRule'/></ConfigData>" +
                    "<DataCluster><DataCluster><Topology><DeviceData Name='D1'><Ports><DevicePortData Name='P1'/></Ports></DeviceData></Topology></DataCluster></DataCluster>" +
                    "<InnerPorts><DevicePort Name='P1'><DataCluster><DataCluster><Topology><DevicePortData Name='P1'/></Topology></DataCluster></DataCluster></DevicePort></InnerPorts>" +
                    "</DeviceBlock></ExistingBlocks></TreeItem></TreeRoots></DeviceTopology></Components></ItemFile>");
                run.Run(new[] { WriteApplication(run.InFolder("Devices.application"), ".", "Device Topology", "Devices.xml") }.Concat(Hidden).ToArray());
                Assert.Equal(ExporterRun.MinusOne, run.ExitCode);
                Assert.Contains("Mapping rule not found for catalog item '/MappingRules/DevicePort[@deviceType='TypeWithoutRule']'", run.Error);
            }
        }

        /// <summary>
        /// The embedded rules hold no bad pattern, so this goes through the mapping helper itself.
        /// </summary>
        [Fact]
        public void BadRegularExpressionIsReportedAndSkipped()
        {
            var mapping = new XmlDocument();
            mapping.LoadXml("<MappingRules><Rule><Property name='P' access='Constant'>abc<Regex pattern='(' replace='x'/><Regex pattern='b' replace='B'/></Property></Rule></MappingRules>");
            typeof(Exporter).GetProperty("MappingDocument").SetValue(null, mapping);
            var file = Path.GetTempFileName();
            var originalError = Console.Error;
            var captured = new StringWriter();
            try
            {
                Console.SetError(captured);
                var data = new ExportData(null, file, false);
                data.StartEntity("Item", null, ExportLevel.All);
                MappingRuleHelper.AddPropertiesXPath(new object(), "/MappingRules/Rule", data);
                data.Save();

                Assert.StartsWith("Error in regular expression '(': ", captured.ToString());
                Assert.Equal("aBc", XDocument.Load(file).Descendants("Property").Single().Value);
            }
            finally
            {
                Console.SetError(originalError);
                File.Delete(file);
            }
        }
    }
}
