// Stand-in for the host core server's application frame: takes the item files that
// ApplicationDataExporter names and loads them. Not the real host; see README.md.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.Hcs.ApplicationId;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.HostCoreServer.ApplicationFrame
{
    public enum EApplicationDirTypes
    {
        Root,
        EAppDirType_Application,
        EAppDirType_Configuration,
        EAppDirType_HardwareTopology,
        EAppDirType_DeviceTopology,
        EAppDirType_ModelTopology,
        EAppDirType_ExternalWiring
    }

    public interface ICoreApplication
    {
        string ApplicationType { get; set; }

        string ApplicationName { get; set; }

        string ConfigurationFileName { get; set; }

        string HWTopologyFileName { get; set; }

        string DeviceTopologyFileName { get; set; }

        string ModelTopologyFileName { get; set; }

        string ExternalWiringFileName { get; set; }

        object SystemConfigurationComp { get; }

        object TaskManagement { get; }

        object ModelConfigManager { get; }

        void SetApplicationAbsDirPath(EApplicationDirTypes type, string path);

        string GetApplicationAbsDirPath(EApplicationDirTypes type);

        void Load();

        void RemoveApplication();
    }

    public class CoreApplicationClass : ICoreApplication, IApplicationId
    {
        private readonly Dictionary<EApplicationDirTypes, string> directories = new Dictionary<EApplicationDirTypes, string>();
        private torneTec.HostCoreServer.SystemConfiguration.SystemConfiguration systemConfiguration;

        public string ApplicationType { get; set; }

        public string ApplicationName { get; set; }

        public string ConfigurationFileName { get; set; }

        public string HWTopologyFileName { get; set; }

        public string DeviceTopologyFileName { get; set; }

        public string ModelTopologyFileName { get; set; }

        public string ExternalWiringFileName { get; set; }

        public object SystemConfigurationComp
        {
            get { return systemConfiguration; }
        }

        public object TaskManagement
        {
            get { return systemConfiguration == null ? null : systemConfiguration.TaskManagement; }
        }

        public object ModelConfigManager
        {
            get { return systemConfiguration == null ? null : systemConfiguration.ModelConfigManager; }
        }

        ICoreApplication IApplicationId.CoreApplication
        {
            get { return this; }
        }

        public void SetApplicationAbsDirPath(EApplicationDirTypes type, string path)
        {
            directories[type] = path;
        }

        /// <summary>
        /// The root of an application is the folder of its application file.
        /// </summary>
        public string GetApplicationAbsDirPath(EApplicationDirTypes type)
        {
            string path;
            if (!directories.TryGetValue(type == EApplicationDirTypes.Root ? EApplicationDirTypes.EAppDirType_Application : type, out path))
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// Reads every item file that was named into the system configuration, then joins each
        /// link to its two ports; a link with a port in a missing item file is left out.
        /// </summary>
        public void Load()
        {
            var loader = new ItemFileLoader();
            var itemFiles = new List<ItemFile>();
            var files = new[]
            {
                new { Type = EApplicationDirTypes.EAppDirType_Configuration, Name = ConfigurationFileName },
                new { Type = EApplicationDirTypes.EAppDirType_HardwareTopology, Name = HWTopologyFileName },
                new { Type = EApplicationDirTypes.EAppDirType_DeviceTopology, Name = DeviceTopologyFileName },
                new { Type = EApplicationDirTypes.EAppDirType_ModelTopology, Name = ModelTopologyFileName },
                new { Type = EApplicationDirTypes.EAppDirType_ExternalWiring, Name = ExternalWiringFileName }
            };
            foreach (var file in files.Where(f => f.Name != null))
            {
                itemFiles.Add((ItemFile)loader.Load(Path.Combine(GetApplicationAbsDirPath(file.Type), file.Name)));
            }
            loader.ResolveReferences();
            foreach (var link in itemFiles.SelectMany(f => f.Links).Where(l => l.InnerPort != null && l.OuterPort != null))
            {
                link.InnerPort.Links.Add(link);
                link.OuterPort.Links.Add(link);
            }
            systemConfiguration = new torneTec.HostCoreServer.SystemConfiguration.SystemConfiguration(this, itemFiles, ConfigurationFileName != null);
        }

        public void RemoveApplication()
        {
            systemConfiguration = null;
        }
    }
}
