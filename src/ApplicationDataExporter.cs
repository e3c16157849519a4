/*
 * Converts one application file, or every listed application of a project list file, into an XML
 * exchange file, and can back up and remove the source item files afterwards. Main reads the
 * command-line options, loads the embedded mapping document and the input file, initializes the
 * foundation and then calls ExportApplication for each application in list order.
 * ExportApplication loads the item files found by ParseApplicationFile, passes one shared
 * ExportData object through the export steps and saves it, but returns file removal as an action
 * for later. Main runs those actions only after every export has finished, and BackupOldFiles zips
 * the files before CleanupOldFiles deletes them. Most load and export failures end the process at
 * once through Environment.Exit with a nonzero code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using torneTec.Common.Configuration;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.ApplicationFrame;
using torneTec.HostCoreServer.SystemConfiguration;
using ICSharpCode.SharpZipLib.Zip;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class ApplicationDataExporter
    {
        /// <summary>
        /// Invariant culture, so text formatted with it does not depend on the machine's regional
        /// settings.
        /// </summary>
        public static readonly CultureInfo UsedCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Mapping rules read from the embedded MappingRule.xml resource. Main sets this once
        /// before any export runs, and the private setter keeps other classes from replacing it.
        /// </summary>
        public static XmlDocument MappingDocument
        {
            get;
            private set;
        }

        static void Main(string[] args)
        {
            // The first argument is the application file or the project list file. Without it, the
            // usage text is printed and the process ends with code -1.
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Properties.Resources.Usage);
                Environment.Exit(-1);
            }

            // Create the user interface
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            

            // Parse command-line arguments
            string outputDirectory = null;
            string customFunctionDirectory = null;
            bool hideWindow = false;
            bool migrateObsolete = false;
            bool keepOldFiles = true;
            // Options start at index 1 because args[0] is the input file. Value options consume
            // the following argument. Switch options only look at it: a switch becomes true only
            // if the next argument equals the yes text, and it is set to false otherwise.
            // Unrecognized arguments are ignored.
            for (int i = 1; i < args.Length; i++)
            {
                bool toggleState = false;
                var argument = args[i].Trim();
                var nextArgument = string.Empty;
                if (i < args.Length - 1)
                {
                    nextArgument = args[i + 1].Trim();
                }
                // For a switch followed by the yes text, toggleState is true. The yes text is then
                // visited as its own argument in the next pass, matches no option and is skipped.
                if (nextArgument == Properties.Resources.ParameterValueYes)
                {
                    toggleState = true;
                }

                if (argument.Equals("--" + Properties.Resources.ParameterOutputDirLong) || argument.Equals("-" + Properties.Resources.ParameterOutputDirShort))
                {
                    // If this option is the last argument, nextArgument is still empty, so the
                    // directory becomes the empty string.
                    outputDirectory = nextArgument;
                    i++;
                }
                else if (argument.Equals("--" + Properties.Resources.ParameterCustomFunctionDirLong) || argument.Equals("-" + Properties.Resources.ParameterCustomFunctionDirShort))
                {
                    customFunctionDirectory = nextArgument;
                    i++;
                }
                else if (argument.Equals("--" + Properties.Resources.ParameterKeepOldFilesLong) || argument.Equals("-" + Properties.Resources.ParameterKeepOldFilesShort))
                {
                    // keepOldFiles defaults to true, so giving this switch without the yes text
                    // turns retention off and schedules the old item files for backup and
                    // deletion.
                    keepOldFiles = toggleState;
                }
                else if (argument.Equals("--" + Properties.Resources.ParameterHideWindowLong) || argument.Equals("-" + Properties.Resources.ParameterHideWindowShort))
                {
                    hideWindow = toggleState;
                }
                else if (argument.Equals("--" + Properties.Resources.ParameterMigrateObsoleteLong) || argument.Equals("-" + Properties.Resources.ParameterMigrateObsoleteShort))
                {
                    migrateObsolete = toggleState;
                }
            }

            // parse mapping rule file
            MappingDocument = new XmlDocument();
            // The mapping resource is loaded before the input file is checked, so a missing or
            // broken resource ends the process first.
            InitializeParsingFile(MappingDocument, "MappingRule.xml");

            // parse application list file
            var fileName = args[0].Trim();
            // A missing input file ends with code 2. A file that cannot be opened or parsed as XML
            // ends with code 4.
            if (!File.Exists(fileName))
            {
                Console.Error.WriteLine(string.Format(Properties.Resources.FileNotFound, args[0]));
                Environment.Exit(2);
            }
            var document = new XmlDocument();
            try
            {
                // FileShare.ReadWrite lets the file be read even while another process has it open
                // for writing.
                FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                document.Load(fs);
                fs.Close();
            }
            catch
            {
                Console.Error.WriteLine(string.Format(Properties.Resources.FileError, fileName));
                Environment.Exit(4);
            }

            // create progress window
            var window = new ProgressWindow()
            {
                Visible = !hideWindow,
                progressBar =
                {
                    Style = ProgressBarStyle.Blocks,
                    Value = 5
                }
            };
            // No Application.Run message loop is started, so every change to the window is
            // repainted through an explicit Update call.
            window.progressBar.Update();
            window.label.Text = Properties.Resources.ProgressInitialize;
            window.Update();

            // set parameters
            var workingDirectory = Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory;

            // initialize foundation
            try
            {
                // If initialization fails, the stack trace is printed and the process ends with -1
                // before any application is touched.
                torneTec.Common.FoundationInitialization.Initialization.BasicInitialization();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(string.Format(Properties.Resources.BasicInitializationException, exception.StackTrace));
                Environment.Exit(-1);
            }


            // set custom function directory
            if (customFunctionDirectory != null)
            {
                // The custom function directory is stored in the default user options and saved
                // before any application is loaded.
                var writeSettings = AssemblyLoader.CreateObjectFromAssembly<WriteSettings>("torneTec.Common.Configuration.WriteSettings");
                writeSettings.WriteString("Options\\User_Default\\CustomFunction\\SearchDir", "Dir01", customFunctionDirectory);
                writeSettings.Save();
            }

            // prepare exports
            window.progressBar.Value = 10;
            window.progressBar.Update();
            // Selects project list entries that have both Name and Path and ApplicationType 3. An
            // empty result makes the input be treated as a single application file, which must
            // then contain /Root/application.
            var filenameNodes = document.SelectNodes(@"/Root/ProjectApplication/applications/application[Name and Path and ApplicationType='3']");
            var actions = new List<Action>();
            if (filenameNodes.Count == 0)
            {
                var applicationNode = document.SelectSingleNode(@"/Root/application");
                if (applicationNode == null)
                {
                    Console.Error.WriteLine(string.Format(Properties.Resources.FileContentError, fileName, "neither an application nor a project list"));
                    Environment.Exit(-1);
                }

                // When no output directory was given, the export is written next to the input
                // file.
                var useOutputDirectory = outputDirectory ?? Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory;
                window.progressBar.Value = 10;
                window.progressBar.Update();
                actions.Add(ExportApplication(fileName, useOutputDirectory, migrateObsolete, window.progressBar, window.label, 1, 1, keepOldFiles));
            }
            else
            {
                // count is increased before the existence check, so a skipped entry still uses up
                // its number. Later entries then show progress for their position in the list, and
                // applicationCount counts all selected entries, whether found or not.
                int count = 0;
                foreach (XmlNode node in filenameNodes)
                {
                    count++;
                    // Path and Name are combined and, when relative, resolved against the list
                    // file's folder. For example, Path Apps and Name A.xml beside C:\p\list.xml
                    // give C:\p\Apps\A.xml.
                    var currentFilename = Path.Combine(node.SelectSingleNode("Path").InnerText, node.SelectSingleNode("Name").InnerText);
                    if (!Path.IsPathRooted(currentFilename))
                    {
                        currentFilename = Path.GetFullPath(Path.Combine(workingDirectory, currentFilename));
                    }

                    if (!File.Exists(currentFilename))
                    {
                        Console.Error.WriteLine(string.Format(Properties.Resources.ApplicationFileNotFound, currentFilename));
                        continue;
                    }
                    var useOutputDirectory = outputDirectory ?? Path.GetDirectoryName(currentFilename) ?? Environment.CurrentDirectory;
                    actions.Add(ExportApplication(currentFilename, useOutputDirectory, migrateObsolete, window.progressBar, window.label, count, filenameNodes.Count, keepOldFiles));
                }
            }

            // execute planned exports
            foreach (var action in actions)
            {
                // Each action is either a no-op or a deferred backup and deletion, and they run in
                // list order.
                action.Invoke();
            }
        }

        /// <summary>
        /// Loads and exports one application immediately and returns only the removal of its old
        /// files as an action. The returned action does nothing when keepOldFiles is true.
        /// </summary>
        private static Action ExportApplication(string applicationFile, string outputDirectory, bool migrateObsolete, ProgressBar progressBar, Label label, int applicationNumber, int applicationCount, bool keepOldFiles)
        {
            Action result = () => { };
            // Integer division gives each application a load step and a migrate step within 45
            // percent. With 3 applications, progressStep is 15, so application 2 shows 55 while
            // loading and 70 while migrating, and application 3 ends at 100. With a single
            // application the values are 55 and 100. With more than 45 applications the step is 0,
            // so the bar stays at 10.
            var progressStep = 45 / applicationCount;

            ICoreApplication coreApplication;
            string exportPath;
            ExportData data;
            try
            {
                // load application data
                progressBar.Value = 10 + 2 * progressStep * applicationNumber - progressStep;
                progressBar.Update();
                label.Text = string.Format(Properties.Resources.ProgressApplicationLoad, applicationNumber, applicationCount);
                label.Update();

                IEnumerable<string> deleteFiles;
                // This call only configures the application object and collects its existing item
                // files. The files themselves are read by Load below.
                coreApplication = ParseApplicationFile(applicationFile, out deleteFiles);
                // The export is named after the application file, so Demo.app gives Demo.xml in
                // the output directory.
                exportPath = Path.Combine(outputDirectory, string.Format("{0}.xml", Path.GetFileNameWithoutExtension(applicationFile)));

                // load application files
                Trace.Listeners.Clear();
                // The trace listeners, including the default one, are removed just before this, so
                // trace output written during the load is discarded.
                try
                {
                    // A load failure prints the stack trace and ends the process with -1 instead
                    // of reaching the outer handler.
                    coreApplication.Load();
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(string.Format(Properties.Resources.ApplicationLoadingException, exception.StackTrace));
                    Environment.Exit(-1);
                }

                // export application
                label.Text = string.Format(Properties.Resources.ProgressApplicationMigrate, applicationNumber, applicationCount);
                label.Update();
                progressBar.Value = 10 + 2 * progressStep * applicationNumber;
                progressBar.Update();
                // One ExportData object is passed to every export step below in this order, and
                // Save then writes it to exportPath.
                data = new ExportData((ISystemConfiguration)coreApplication.SystemConfigurationComp, exportPath, migrateObsolete);

                DeviceExport.ExportTopology(data);
                HardwareTopologyExport.Export(data);
                ExternalWiringExport.Export(data);
                FunctionLibraryExport.ExportTopology(data);

                // StartRelation and StartEntity are nested in pairs and closed in reverse order,
                // so the model file properties and the model topology sit inside one executable
                // application entity.
                data.StartRelation(XmlNames.ExchangeRelationNameExecutableApplications);
                data.StartEntity(XmlNames.ExchangeEntityTypeExecutableApplication, null, ExportLevel.All);
                ModelExport.WriteMcdFileProperties(data);
                ModelExport.ExportToplogy(data);
                data.EndEntity();
                data.EndRelation();

                ModelExport.ExportModelPortBlocks(data);

                ModelCommunicationExport.ExportToplogy(data);

                // Configuration elements and the links are exported only when a configuration
                // exists. The topology steps above run either way.
                if (data.SystemConfiguration.ConfigurationExists)
                {
                    data.StartRelation(XmlNames.ExchangeRelationNameConfigurationElements);
                    DeviceExport.ExportConfiguration(data);
                    FunctionLibraryExport.ExportConfiguration(data);
                    ModelExport.ExportConfiguration(data);
                    ModelCommunicationExport.ExportConfiguration(data);
                    data.EndRelation();
                    LinksExport.ExportLogicalElectricalLinks(data);
                    LinksExport.ExportSoftwareLinks(data);
                }

                WorkingViewExport.Export(data);

                // Save runs before RemoveApplication and before any old file is scheduled for
                // removal.
                data.Save();

                coreApplication.RemoveApplication();

                // schedule file deletion
                if (!keepOldFiles)
                {
                    // Deletion is returned as a deferred action rather than run here, so no old
                    // file is removed until every application in the list has been exported. An
                    // export failure exits the process before any scheduled deletion runs. With no
                    // item file found, a backup from an earlier run is kept as it is.
                    result = () =>
                    {
                        if (deleteFiles != null && deleteFiles.Any())
                        {
                            BackupOldFiles(deleteFiles, Path.Combine(outputDirectory, string.Format("{0}.migrationbackup.zip", Path.GetFileNameWithoutExtension(applicationFile))), applicationFile);
                            CleanupOldFiles(deleteFiles);
                        }
                    };
                }
            }
            catch (Exception exception)
            {
                // Any other failure is written to ApplicationDataExporter.log in the current
                // directory, replacing an earlier log. The process then ends with -1, so no later
                // application is exported and no deferred deletion runs.
                var writer = new StreamWriter("ApplicationDataExporter.log");
                writer.Write(exception.Message + "\n" + exception.StackTrace);
                writer.Close();
                Environment.Exit(-1);
            }
            return result;
        }

        /// <summary>
        /// Writes the listed files into a zip archive at outFile, with entry names relative to the
        /// application's folder, and then marks the archive hidden.
        /// </summary>
        private static void BackupOldFiles(IEnumerable<string> deleteFiles, string outFile, string applicationFile)
        {
            // A backup from an earlier run is hidden, and FileMode.Create cannot open a hidden
            // file, so it is deleted first.
            File.Delete(outFile);
            var fileStream = new FileStream(outFile, FileMode.Create);
            var zipOut = new ZipOutputStream(fileStream);
            // Uses compression level 6 on the SharpZipLib scale of 0 to 9.
            zipOut.SetLevel(6);

            var folder = Path.GetDirectoryName(Path.GetFullPath(applicationFile));
            // For the folder C:\proj the cut length is 8, so the file C:\proj\Cfg\a.xml becomes
            // the entry Cfg\a.xml.
            int folderLength = folder.Length + 1;
            foreach (var file in deleteFiles)
            {
                // Entry names are made relative to the application's folder by cutting off its
                // full path plus the separator. This assumes every listed file lies below that
                // folder; a shorter full path throws here.
                var entryName = Path.GetFullPath(file).Substring(folderLength);
                // Each entry keeps the source file's last write time.
                var entry = new ZipEntry(entryName)
                {
                    DateTime = File.GetLastWriteTime(file),
                };
                zipOut.PutNextEntry(entry);
                var inputStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                inputStream.CopyTo(zipOut);
                inputStream.Close();
            }
            // Finish writes the zip's central directory, and the archive is closed before the
            // hidden attribute is set.
            zipOut.Finish();
            zipOut.Close();
            fileStream.Close();
            File.SetAttributes(outFile, FileAttributes.Hidden);
        }

        /// <summary>
        /// Deletes each listed file, then deletes its folder if that folder now holds no files and
        /// no subfolders. Only the immediate folder is checked, not its parents. An IOException is
        /// reported on the error stream and the loop continues, while other exception types are not
        /// caught here.
        /// </summary>
        private static void CleanupOldFiles(IEnumerable<string> deleteFiles)
        {
            foreach (var deleteItem in deleteFiles)
            {
                // delete file
                if (File.Exists(deleteItem))
                {
                    try
                    {
                        File.Delete(deleteItem);
                    }
                    catch (IOException)
                    {
                        Console.Error.WriteLine(string.Format(Properties.Resources.FileDeletionException, deleteItem));
                    }
                }

                // delete folder if empty
                var directory = Path.GetDirectoryName(deleteItem);
                // Emptiness is tested after the file deletion, so a folder that held only item
                // files is removed once its last file is gone.
                if (directory != null &&
                    !Directory.GetFiles(directory).Any() &&
                    !Directory.GetDirectories(directory).Any())
                {
                    try
                    {
                        Directory.Delete(directory);
                    }
                    catch (IOException)
                    {
                        Console.Error.WriteLine(string.Format(Properties.Resources.DirectoryDeletionException, directory));
                    }
                }
            }
        }

        /// <summary>
        /// Loads the embedded resource named from the default namespace, the MappingFiles folder
        /// and filename, for example
        /// torneTec.ConfigurationDesk.ApplicationDataExporter.MappingFiles.MappingRule.xml. A
        /// missing resource ends the process with -1 without a message. XML that fails to load
        /// prints the resource name and also ends with -1.
        /// </summary>
        private static void InitializeParsingFile(XmlDocument document, string filename)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = string.Format("{0}.MappingFiles.{1}", "torneTec.ConfigurationDesk.ApplicationDataExporter", filename);
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Environment.Exit(-1);
                    return;
                }
                try
                {
                    document.Load(stream);
                }
                catch
                {
                    Console.Error.WriteLine(string.Format(Properties.Resources.MappingFileError, resourceName));
                    Environment.Exit(-1);
                }
            }
        }
        
        /// <summary>
        /// Reads an application file, creates a core application object for it and points that
        /// object at each recognized item file. Only item files that exist and have one of the five
        /// handled kinds are set and returned through deleteFiles. The application is not loaded
        /// here.
        /// </summary>
        private static ICoreApplication ParseApplicationFile(string applicationFile, out IEnumerable<string> deleteFiles)
        {
            // load file list
            List<string> filelist = new List<string>();

            var filename = Path.GetFileName(applicationFile);
            var workingDirectory = Path.GetDirectoryName(applicationFile) ?? Environment.CurrentDirectory;

            var document = new XmlDocument();
            try
            {
                FileStream fs = new FileStream(applicationFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                document.Load(fs);
                fs.Close();
            }
            catch
            {
                Console.Error.WriteLine(string.Format(Properties.Resources.ApplicationFileError, applicationFile));
                Environment.Exit(4);
            }

            // The object is created by class name through the assembly loader. Its type,
            // application folder and name are set before any item file is assigned.
            var coreApplication = AssemblyLoader.CreateObjectEx<ICoreApplication>("torneTec.HostCoreServer.ApplicationFrame.CoreApplicationClass");
            coreApplication.ApplicationType = "BDH";
            coreApplication.SetApplicationAbsDirPath(EApplicationDirTypes.EAppDirType_Application, workingDirectory);
            coreApplication.ApplicationName = filename;

            // Each matching item has its own Name giving the kind of item, plus a child item whose
            // Name and Path locate the file. For example, kind Configuration with child Path Cfg
            // and Name c.xml.
            var itemNodes = document.SelectNodes(@"/Root/application/item/item[item[Name and Path]]");
            foreach (XmlNode node in itemNodes)
            {
                var currentName = node.SelectSingleNode("Name").InnerText;
                var currentPath = node.SelectSingleNode("item/Path").InnerText;
                var currentFilename = node.SelectSingleNode("item/Name").InnerText;
                // A relative item path is resolved against the application file's folder, not the
                // current directory.
                if (!Path.IsPathRooted(currentPath))
                {
                    currentPath = Path.GetFullPath(Path.Combine(workingDirectory, currentPath));
                }

                if (!File.Exists(Path.Combine(currentPath, currentFilename)))
                {
                    Console.Error.WriteLine("Item " + currentName + " file not found: " + Path.Combine(currentPath, currentFilename));
                    continue;
                }

                // Unrecognized kinds are skipped and their files are not listed. A repeated kind
                // overwrites the earlier folder and file name, but both files stay in the deletion
                // list.
                switch (currentName)
                {
                    case "Configuration":
                        coreApplication.SetApplicationAbsDirPath(EApplicationDirTypes.EAppDirType_Configuration, currentPath);
                        coreApplication.ConfigurationFileName = currentFilename;
                        filelist.Add(Path.Combine(currentPath, currentFilename));
                        break;
                    case "Hardware Topology":
                        coreApplication.SetApplicationAbsDirPath(EApplicationDirTypes.EAppDirType_HardwareTopology, currentPath);
                        coreApplication.HWTopologyFileName = currentFilename;
                        filelist.Add(Path.Combine(currentPath, currentFilename));
                        break;
                    case "Device Topology":
                        coreApplication.SetApplicationAbsDirPath(EApplicationDirTypes.EAppDirType_DeviceTopology, currentPath);
                        coreApplication.DeviceTopologyFileName = currentFilename;
                        filelist.Add(Path.Combine(currentPath, currentFilename));
                        break;
                    case "Model Topology":
                        coreApplication.SetApplicationAbsDirPath(EApplicationDirTypes.EAppDirType_ModelTopology, currentPath);
                        coreApplication.ModelTopologyFileName = currentFilename;
                        filelist.Add(Path.Combine(currentPath, currentFilename));
                        break;
                    case "External Cable Harness":
                        coreApplication.SetApplicationAbsDirPath(EApplicationDirTypes.EAppDirType_ExternalWiring, currentPath);
                        coreApplication.ExternalWiringFileName = currentFilename;
                        filelist.Add(Path.Combine(currentPath, currentFilename));
                        break;
                }
            }

            deleteFiles = filelist;
            return coreApplication;
        }
    }
}
