// Stand-in for the host core server's model support: models, subsystems, model port blocks and
// ports, and the model communication bundles. Not the real host; see README.md.
using System.Collections.Generic;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.HostCoreServer.ModelSupport
{
    public enum ModelBlockType
    {
        Interface,
        InterfaceBist,
        Configuration,
        TriggerEvent,
        Other
    }

    /// <summary>
    /// The model component, with the non-public location of its model communication description.
    /// </summary>
    public class ModelConfigurationComponent : Component
    {
        private string mcdFilePath;
        private string mcdFileLocationRel;

        public ModelConfigurationComponent()
        {
            Type = ComponentType.Model;
        }
    }

    public class Subsystem : TreeItem
    {
    }

    /// <summary>
    /// A model: a subsystem with its model file and non-public id and initialization command.
    /// </summary>
    public class Model : Subsystem
    {
        public string RelativeModelPath { get; set; }

        public string ReferencedModel { get; set; }

        internal string ModelId { get; set; }

        internal string ModelInitializationCommand { get; set; }
    }

    public interface IModelBlock : IBlock
    {
        string ModelId { get; }
    }

    public interface IModelPort : IPort
    {
        ModelBlockType BlockType { get; }
    }

    public interface ITriggerEventPort : IModelPort
    {
        string TaskId { get; }
    }

    public class ModelBlock : Block, IModelBlock
    {
        public ModelBlock()
        {
            BlockType = SystemConfiguration.BlockType.Model;
            Component = ComponentType.Model;
        }

        public string ModelId { get; set; }
    }

    public class ModelPort : Port, IModelPort
    {
        public ModelBlockType BlockType { get; set; }
    }

    public class TriggerEventPort : ModelPort, ITriggerEventPort
    {
        public TriggerEventPort()
        {
            BlockType = ModelBlockType.TriggerEvent;
        }

        public string TaskId { get; set; }
    }
}

namespace torneTec.HostCoreServer.ModelSupport.ModelConfig
{
    public enum ProtocolType
    {
        Blocking,
        NonBlocking,
        Undefined
    }

    public interface IBundle
    {
        string Name { get; }

        ProtocolType Protocol { get; }

        IList<IBlock> ContainedBlocks { get; }
    }

    public class Bundle : IBundle
    {
        public string Name { get; set; }

        public ProtocolType Protocol { get; set; }

        public IList<IBlock> ContainedBlocks { get; } = new List<IBlock>();
    }

    public class ModelConfigManager
    {
        public List<IBundle> RootElements { get; } = new List<IBundle>();
    }
}
