// Stand-in for the host core server's hardware topology: tree items, channels with pins, module
// positions and the inventory data of the hardware objects. Not the real host; see README.md.
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.HostCoreServer.SystemConfiguration
{
    public interface IPin
    {
        string Name { get; }
    }

    public interface IChannel : ITreeItem
    {
        IList<IPin> Pins { get; }

        IList<string> PinRoles { get; }
    }

    public interface IHwConfigurationComponent : ISystemConfigurationComponent
    {
        object GetPin(string id);
    }
}

namespace torneTec.HostCoreServer.HardwareTopology
{
    /// <summary>
    /// The hardware topology component; its non-public Topology holds the hardware objects.
    /// </summary>
    public class HardwareTopologyComponent : Component
    {
        public HardwareTopologyComponent()
        {
            Type = ComponentType.HardwareTopology;
        }

        internal HwTopologyHolder Topology { get; set; } = new HwTopologyHolder();
    }

    public class HwTopologyHolder
    {
        internal HWTopology HWTopology { get; set; } = new HWTopology();
    }

    /// <summary>
    /// The hardware objects, found by their module position.
    /// </summary>
    public class HWTopology
    {
        public List<HWObject> Objects { get; } = new List<HWObject>();

        internal HWObject GetHWObject(ModulePosition position)
        {
            return Objects.FirstOrDefault(o => o.Position.Equals(position)) ?? new HWObject();
        }
    }

    public class HWObject
    {
        public ModulePosition Position { get; set; }

        public string InternalWiring { get; set; }

        public string GetInventoryData(string name)
        {
            return name == "InternalWiring" ? InternalWiring : null;
        }
    }

    public class ModulePosition
    {
        public string Path { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ModulePosition;
            return other != null && other.Path == Path;
        }

        public override int GetHashCode()
        {
            return (Path ?? string.Empty).GetHashCode();
        }
    }

    /// <summary>
    /// The position of a board in its unit.
    /// </summary>
    public class SlotPosition : ModulePosition
    {
    }

    public class DsPosition
    {
        internal int DSNumber { get; set; }
    }

    /// <summary>
    /// A hardware tree item (System, Unit, CN, IocNetRouter, IONode, IOComponent) with its
    /// non-public position.
    /// </summary>
    public class HwItem : TreeItem
    {
        private DsPosition position;

        internal SlotPosition ModulePosition { get; set; }
    }

    public class HwPin : IPin
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class HwChannel : HwItem, IChannel
    {
        public HwChannel()
        {
            TreeItemType = "IOChannel";
        }

        public IList<IPin> Pins { get; } = new List<IPin>();

        public IList<string> PinRoles { get; } = new List<string>();

        private IConsistentNode topologyData;
    }

    /// <summary>
    /// The hardware configuration: the connector pins of the hardware topology's channels by id.
    /// </summary>
    public class HwConfiguration : Component, IHwConfigurationComponent
    {
        public HwConfiguration()
        {
            Type = ComponentType.HwConfiguration;
        }

        public HardwareTopologyComponent Topology { get; set; }

        public object GetPin(string id)
        {
            return Topology.TreeRoots.SelectMany(Channels).SelectMany(c => c.Pins).OfType<HwPin>().FirstOrDefault(p => p.Id == id);
        }

        private static IEnumerable<IChannel> Channels(ITreeItem item)
        {
            return item.SubTreeItems.OfType<IChannel>().Concat(item.SubTreeItems.SelectMany(Channels));
        }
    }
}
