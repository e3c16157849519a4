// Stand-in for the host core server's system configuration: the components, blocks, ports and
// links that the item files of an application hold. Not the real host; see README.md.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using torneTec.Hcs.ApplicationId;
using torneTec.HostCoreServer.SystemConfiguration.Consistency;

namespace torneTec.HostCoreServer.SystemConfiguration
{
    public enum ComponentType
    {
        DeviceTopology,
        HardwareTopology,
        HwConfiguration,
        ExternalWiring,
        FunctionLibrary,
        FunctionBlock,
        Model,
        FrECU
    }

    public enum BlockType
    {
        Device,
        FunctionLibrary,
        Model
    }

    public enum PortState
    {
        Normal,
        NotProvided,
        Obsolete,
        RemovedFromSystem,
        NewInOverlappingSlot
    }

    public enum BlockState
    {
        Resolved,
        Unresolved,
        NotProvided
    }

    public enum ItemState
    {
        Enabled,
        Disabled,
        NotProvided
    }

    public interface ISystemConfiguration
    {
        IApplicationId ApplicationId { get; }

        bool ConfigurationExists { get; }

        object BuildConfigManagement { get; }

        IConsistencyInspector ConsistencyInspector { get; }

        ISystemConfigurationComponent GetComponent(ComponentType type);

        IBlockCollection GetBlockCollection(ISystemConfigurationComponent component);

        bool IsPartOfConfiguration(object element);

        IEnumerable<IArrangementGroup> GetTopLevelArrangementGroups();

        HwResourceManagement.IHwResourceManagement HwResourceManagement { get; }
    }

    public interface ISystemConfigurationComponent
    {
        ComponentType Type { get; }

        IList<ITreeItem> TreeRoots { get; }
    }

    public interface IBlockCollection : IEnumerable
    {
        int Count { get; }
    }

    public interface ITreeItem
    {
        string Name { get; }

        ITreeItem Parent { get; }

        ItemState State { get; }

        string TreeItemType { get; }

        IConsistentNode Properties { get; }

        IList<ITreeItem> SubTreeItems { get; }

        IList<IBlock> ExistingBlocks { get; }
    }

    public interface ISubBlock
    {
        string Name { get; }

        ISubBlock ParentBlock { get; }

        IConsistentNode ConfigData { get; }

        IList SubBlocks { get; }

        IList InnerPorts { get; }
    }

    public interface IBlock : ISubBlock
    {
        BlockType BlockType { get; }

        ComponentType Component { get; }

        BlockState BlockState { get; }

        IList OuterPorts { get; }
    }

    public interface IPort
    {
        string Name { get; }

        ISubBlock Parent { get; }

        IBlock MainBlock { get; }

        bool Enabled { get; }

        bool IsInnerPort { get; }

        PortState PortState { get; }

        IConsistentNode Properties { get; }

        IList<ILink> Links { get; }
    }

    public interface ILink
    {
        IPort InnerPort { get; }

        IPort OuterPort { get; }
    }

    public interface IArrangementGroup
    {
        string Name { get; }

        IList<IArrangementGroup> SubGroups { get; }

        IList<IPort> Ports { get; }

        IList<IBlock> Blocks { get; }
    }

    /// <summary>
    /// A folder of working views.
    /// </summary>
    public class ArrangementGroup : IArrangementGroup
    {
        public string Name { get; set; }

        public IList<IArrangementGroup> SubGroups { get; } = new List<IArrangementGroup>();

        public IList<IPort> Ports { get; } = new List<IPort>();

        public IList<IBlock> Blocks { get; } = new List<IBlock>();
    }

    /// <summary>
    /// A working view: the ports and blocks it shows.
    /// </summary>
    public class WorkingView : IArrangementGroup
    {
        public string Name { get; set; }

        public IList<IArrangementGroup> SubGroups { get; } = new List<IArrangementGroup>();

        public IList<IPort> Ports { get; } = new List<IPort>();

        public IList<IBlock> Blocks { get; } = new List<IBlock>();
    }

    public class Link : PluginIOFunctionLibrary.IPluginLink
    {
        public IPort InnerPort { get; set; }

        public IPort OuterPort { get; set; }

        PluginIOFunctionLibrary.IPluginBasePort PluginIOFunctionLibrary.IPluginLink.OuterPort
        {
            get { return OuterPort as PluginIOFunctionLibrary.IPluginBasePort; }
        }
    }

    public class BlockCollection : List<object>, IBlockCollection
    {
        public BlockCollection(IEnumerable blocks)
        {
            AddRange(blocks.Cast<object>());
        }
    }

    /// <summary>
    /// The root element of every item file: what the file holds for the system configuration.
    /// </summary>
    public class ItemFile
    {
        public List<ISystemConfigurationComponent> Components { get; } = new List<ISystemConfigurationComponent>();

        /// <summary>
        /// The blocks, port groups and ports that are part of the configuration.
        /// </summary>
        public List<object> ConfiguredElements { get; } = new List<object>();

        public List<ILink> Links { get; } = new List<ILink>();

        public List<IArrangementGroup> WorkingViews { get; } = new List<IArrangementGroup>();

        public List<IBucket> Buckets { get; } = new List<IBucket>();

        public object TaskManagement { get; set; }

        public object BuildConfigManagement { get; set; }

        public object ModelConfigManager { get; set; }

        public HwResourceManagement.HwResourceManagement HwResourceManagement { get; set; }
    }

    /// <summary>
    /// What the loaded item files of one application hold.
    /// </summary>
    public class SystemConfiguration : ISystemConfiguration
    {
        private readonly List<ItemFile> itemFiles;

        internal SystemConfiguration(IApplicationId applicationId, IEnumerable<ItemFile> itemFiles, bool configurationExists)
        {
            ApplicationId = applicationId;
            this.itemFiles = itemFiles.ToList();
            ConfigurationExists = configurationExists;
            ConsistencyInspector = new ConsistencyInspector(this.itemFiles.SelectMany(f => f.Buckets));
        }

        public IApplicationId ApplicationId { get; private set; }

        public bool ConfigurationExists { get; private set; }

        public object BuildConfigManagement
        {
            get { return itemFiles.Select(f => f.BuildConfigManagement).FirstOrDefault(m => m != null); }
        }

        internal object TaskManagement
        {
            get { return itemFiles.Select(f => f.TaskManagement).FirstOrDefault(m => m != null); }
        }

        internal object ModelConfigManager
        {
            get { return itemFiles.Select(f => f.ModelConfigManager).FirstOrDefault(m => m != null); }
        }

        public IConsistencyInspector ConsistencyInspector { get; private set; }

        public HwResourceManagement.IHwResourceManagement HwResourceManagement
        {
            get { return itemFiles.Select(f => f.HwResourceManagement).FirstOrDefault(m => m != null) ?? new HwResourceManagement.HwResourceManagement(); }
        }

        public ISystemConfigurationComponent GetComponent(ComponentType type)
        {
            return itemFiles.SelectMany(f => f.Components).FirstOrDefault(c => c.Type == type);
        }

        /// <summary>
        /// The blocks of a component: those of its tree roots and their sub items.
        /// </summary>
        public IBlockCollection GetBlockCollection(ISystemConfigurationComponent component)
        {
            return new BlockCollection(component.TreeRoots.SelectMany(AllBlocks));
        }

        private static IEnumerable<IBlock> AllBlocks(ITreeItem item)
        {
            return item.ExistingBlocks.Concat(item.SubTreeItems.SelectMany(AllBlocks));
        }

        public bool IsPartOfConfiguration(object element)
        {
            return itemFiles.Any(f => f.ConfiguredElements.Contains(element));
        }

        public IEnumerable<IArrangementGroup> GetTopLevelArrangementGroups()
        {
            return itemFiles.SelectMany(f => f.WorkingViews);
        }
    }
}

namespace torneTec.HostCoreServer.SystemConfiguration.Consistency
{
    public enum BucketType
    {
        ComponentConnectorBucket,
        DeviceConnectorBucket,
        OtherBucket
    }

    public interface IBucket
    {
        BucketType Type { get; }
    }

    public class Bucket : IBucket
    {
        public BucketType Type { get; set; }
    }

    public interface IConsistencyInspector
    {
        IBucket GetBucket(BucketType type);
    }

    public class ConsistencyInspector : IConsistencyInspector
    {
        private readonly List<IBucket> buckets;

        internal ConsistencyInspector(IEnumerable<IBucket> buckets)
        {
            this.buckets = buckets.ToList();
        }

        public IBucket GetBucket(BucketType type)
        {
            return buckets.FirstOrDefault(b => b.Type == type);
        }
    }
}

namespace torneTec.Hcs.ApplicationId
{
    public interface IApplicationId
    {
        torneTec.HostCoreServer.ApplicationFrame.ICoreApplication CoreApplication { get; }
    }
}
