// Stand-in for the host core server's build configuration management: the non-public contexts
// and build configurations that the build configuration export reads. Not the real host; see
// README.md.
using System.Collections.Generic;

namespace torneTec.HostCoreServer.SystemConfiguration
{
    public interface IBuildConfigTreeElement
    {
        string Name { get; }
    }

    public class BuildConfigManagement
    {
        internal Dictionary<string, IConsistentElement> Contexts { get; } = new Dictionary<string, IConsistentElement>();

        internal BuildConfigConfigurator BuildConfigConfigurator { get; } = new BuildConfigConfigurator();
    }

    public class BuildConfigConfigurator
    {
        internal List<IBuildConfigTreeElement> BuildConfigList { get; } = new List<IBuildConfigTreeElement>();
    }

    /// <summary>
    /// A build configuration with its non-public compiler settings and assigned models.
    /// </summary>
    public class BuildConfig : IBuildConfigTreeElement
    {
        public string Name { get; set; }

        internal CompilerSettings compilerSettings { get; } = new CompilerSettings();

        private List<object> assignedModelsList { get; } = new List<object>();
    }

    public class CompilerSettings
    {
        internal ConsistentNode compilerSettingsRootNode = new ConsistentNode("CompilerSettings");
    }

    /// <summary>
    /// A model as a build configuration refers to it, by name.
    /// </summary>
    public class BuildConfigModel : IBuildConfigTreeElement
    {
        public string Name { get; set; }
    }
}
