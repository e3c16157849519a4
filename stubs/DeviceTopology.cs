// Stand-in for the host core server's device topology: device blocks, port groups, ports and
// their non-public device data. Not the real host; see README.md.
using System.Collections.Generic;
using torneTec.HostCoreServer.DeviceTopology.DataLayer;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.HostCoreServer.DeviceTopology
{
    public class DeviceTopology : Component
    {
        public DeviceTopology()
        {
            Type = ComponentType.DeviceTopology;
        }
    }

    /// <summary>
    /// The device data of a block, port group or port: Topology, or for a replacement element
    /// null with Configuration holding its configuration data.
    /// </summary>
    public class DataCluster
    {
        internal object Topology { get; set; }

        internal object Configuration { get; set; }
    }

    public class DeviceBlock : Block
    {
        public DeviceBlock()
        {
            BlockType = BlockType.Device;
            Component = ComponentType.DeviceTopology;
        }

        internal DataCluster DataCluster { get; set; }
    }

    public class DevicePortGroup : Block
    {
        internal DataCluster DataCluster { get; set; }
    }

    public class DevicePort : Port
    {
        internal DataCluster DataCluster { get; set; }
    }
}

namespace torneTec.HostCoreServer.DeviceTopology.DataLayer
{
    public class DeviceData
    {
        public string Name { get; set; }

        public List<DevicePinData> Pins { get; } = new List<DevicePinData>();

        public List<DevicePortData> Ports { get; } = new List<DevicePortData>();
    }

    public class DeviceGroupData
    {
    }

    public class PinAddress
    {
        public string[] Elements { get; set; } = new string[0];
    }

    public class DevicePinData
    {
        public string Name { get; set; }

        public DeviceData Device { get; set; }

        public PinAddress Address { get; set; } = new PinAddress();
    }

    public class DevicePortData
    {
        public string Name { get; set; }

        internal ConsistentNode AttributesDataSet { get; set; } = new ConsistentNode("AttributesDataSet");

        public IConsistentNode UserAttributesDataSet { get; set; } = new ConsistentNode("UserAttributesDataSet");

        public List<DevicePortData> ReferencePorts { get; } = new List<DevicePortData>();

        public List<DevicePinData> Pins { get; } = new List<DevicePinData>();
    }
}
