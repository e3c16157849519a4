// Stand-in for the host core server's tree items, blocks and ports, as the item files hold them.
// Not the real host; see README.md.
using System.Collections;
using System.Collections.Generic;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.SystemConfiguration
{
    public class TreeItem : ITreeItem
    {
        public string Name { get; set; }

        public ITreeItem Parent { get; set; }

        public ItemState State { get; set; }

        private string treeItemType;

        /// <summary>
        /// The kind of item; the class name unless the item file names another.
        /// </summary>
        public string TreeItemType
        {
            get { return treeItemType ?? GetType().Name; }
            set { treeItemType = value; }
        }

        public IConsistentNode Properties { get; set; } = new ConsistentNode("Properties");

        public IList<ITreeItem> SubTreeItems { get; } = new List<ITreeItem>();

        public IList<IBlock> ExistingBlocks { get; } = new List<IBlock>();
    }

    /// <summary>
    /// A component of the system configuration with its tree roots.
    /// </summary>
    public class Component : ISystemConfigurationComponent
    {
        public ComponentType Type { get; set; }

        public IList<ITreeItem> TreeRoots { get; } = new List<ITreeItem>();
    }

    public class SubBlock : ISubBlock
    {
        public string Name { get; set; }

        /// <summary>
        /// What holds the block: a block for a sub block, a tree item for a top block.
        /// </summary>
        public object Parent { get; set; }

        public ISubBlock ParentBlock
        {
            get { return Parent as ISubBlock; }
        }

        public IConsistentNode ConfigData { get; set; } = new ConsistentNode("ConfigData");

        public IList SubBlocks { get; } = new List<object>();

        public IList InnerPorts { get; } = new List<object>();
    }

    public class Block : SubBlock, IBlock
    {
        public BlockType BlockType { get; set; }

        public ComponentType Component { get; set; }

        public IList OuterPorts { get; } = new List<object>();

        public BlockState BlockState { get; set; }
    }

    public class Port : IPluginBasePort
    {
        public string Name { get; set; }

        /// <summary>
        /// The plugin's own type of the port ("FlexRayConfig", "CANMM", ...), empty for others.
        /// </summary>
        public string OwnType { get; set; } = string.Empty;

        public IPluginFunctionBlock FunctionBlock
        {
            get { return MainBlock as IPluginFunctionBlock; }
        }

        public ISubBlock Parent { get; set; }

        /// <summary>
        /// The top block above the port's parent.
        /// </summary>
        public IBlock MainBlock
        {
            get
            {
                var block = Parent;
                while (block != null && block.ParentBlock != null)
                {
                    block = block.ParentBlock;
                }
                return block as IBlock;
            }
        }

        public bool Enabled { get; set; } = true;

        public bool IsInnerPort { get; set; }

        public PortState PortState { get; set; }

        public IConsistentNode Properties { get; set; } = new ConsistentNode("Properties");

        public IList<ILink> Links { get; } = new List<ILink>();
    }
}
