// Stand-in for the host core server's function library: function blocks and their types,
// signal ports, functions, function ports and the hardware resource management. Not the real
// host; see README.md.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.HostCoreServer.ApplicationFrame;
using torneTec.HostCoreServer.IOFunctionLibrary.UserFunction;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.HostCoreServer.PluginIOFunctionLibrary
{
    public enum PortDirection
    {
        In,
        Out
    }

    public enum SignalPortType
    {
        Signal,
        Reference
    }

    public interface IPluginBlockStructureElement
    {
        object GetConfigParameterValue(string path);
    }

    public interface IPluginFunctionBlock : IPluginBlockStructureElement, IBlock
    {
        TypeId TypeId { get; }

        torneTec.HostCoreServer.IOFunctionLibrary.FunctionBlockType Parent { get; }
    }

    public interface IPluginBasePort : IPort
    {
        string OwnType { get; }

        IPluginFunctionBlock FunctionBlock { get; }
    }

    public interface IPluginSignalPort : IPluginBasePort
    {
    }

    public interface IPluginLink : ILink
    {
        new IPluginBasePort OuterPort { get; }
    }

    public class TypeId
    {
        public string typeName;
    }

    /// <summary>
    /// A signal port of a function block, with its non-public translated name.
    /// </summary>
    public class SignalPort : Port, IPluginSignalPort
    {
        public SignalPortType PortType { get; set; }

        public IConsistentNode ConfigurationParameters { get; set; } = new ConsistentNode("ConfigurationParameters");

        public string DisplayName { get; set; }

        internal string TranslatedName { get; set; }
    }

    /// <summary>
    /// The plugin of a function block type; for a custom function its non-public fileReader is
    /// the custom function description read from the custom function folder of the user settings.
    /// </summary>
    public class DefaultTypePlugin
    {
        private CustomFunctionType description;

        /// <summary>
        /// The name of the custom function's description file.
        /// </summary>
        public string DescriptionFile { get; set; }

        private CustomFunctionType fileReader
        {
            get
            {
                if (description == null && DescriptionFile != null)
                {
                    var folder = new torneTec.Common.Configuration.WriteSettings().ReadString("Options\\User_Default\\CustomFunction\\SearchDir", "Dir01");
                    var loader = new ItemFileLoader();
                    description = (CustomFunctionType)loader.Load(Path.Combine(folder ?? string.Empty, DescriptionFile));
                    loader.ResolveReferences();
                }
                return description;
            }
        }
    }

    /// <summary>
    /// A channel request of a function block and the hardware channel it is mapped to.
    /// </summary>
    public class ChannelRequest : SystemConfiguration.HwResourceManagement.IChannelRequest
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public IPluginFunctionBlock FunctionBlock { get; set; }

        public ITreeItem MappedChannel { get; set; }
    }
}

namespace torneTec.HostCoreServer.SystemConfiguration.HwResourceManagement
{
    public interface IChannelRequest
    {
        string Id { get; }
    }

    public interface IHwRequirements
    {
        ICollection<IChannelRequest> GetHwRequirements(IBlock block);
    }

    public interface IHwResourceManagement
    {
        IHwRequirements Requirements { get; }

        ITreeItem GetMappedChannel(IChannelRequest request);
    }

    /// <summary>
    /// The channel requests of the function blocks, as the configuration lists them.
    /// </summary>
    public class HwResourceManagement : IHwResourceManagement, IHwRequirements
    {
        public List<ChannelRequest> ChannelRequests { get; } = new List<ChannelRequest>();

        public IHwRequirements Requirements
        {
            get { return this; }
        }

        public ICollection<IChannelRequest> GetHwRequirements(IBlock block)
        {
            return ChannelRequests.Where(r => r.FunctionBlock == block).Cast<IChannelRequest>().ToList();
        }

        public ITreeItem GetMappedChannel(IChannelRequest request)
        {
            var channelRequest = request as ChannelRequest;
            return channelRequest == null ? null : channelRequest.MappedChannel;
        }
    }
}

namespace torneTec.HostCoreServer.IOFunctionLibrary
{
    public class FunctionLibraryComponent : Component
    {
        public FunctionLibraryComponent()
        {
            Type = ComponentType.FunctionLibrary;
        }
    }

    /// <summary>
    /// The component of the FlexRay ECU blocks.
    /// </summary>
    public class FrEcuComponent : Component
    {
        public FrEcuComponent()
        {
            Type = ComponentType.FrECU;
        }
    }

    public class FunctionBlockType
    {
        public TypeId Id { get; set; } = new TypeId();

        public string Version { get; set; }

        public object Plugin { get; set; }

        public List<PortDirection> SupportedSignalPortDirections { get; set; }

        /// <summary>
        /// A property of the type by its name, or null.
        /// </summary>
        public object GetProperty(string name)
        {
            var property = GetType().GetProperty(name);
            return property == null ? null : property.GetValue(this, null);
        }
    }

    /// <summary>
    /// A function block: its type (Parent), configuration data (ConfigParameters below
    /// ConfigData), signal ports and functions. A top block, so it has no parent block.
    /// </summary>
    public class FunctionBlock : IPluginFunctionBlock
    {
        public string Name { get; set; }

        public FunctionBlockType Parent { get; set; }

        public ISubBlock ParentBlock
        {
            get { return null; }
        }

        public IConsistentNode ConfigData { get; set; } = new ConsistentNode("ConfigData");

        public IList SubBlocks { get; } = new List<object>();

        public IList InnerPorts { get; } = new List<object>();

        public IList OuterPorts { get; } = new List<object>();

        public BlockType BlockType
        {
            get { return BlockType.FunctionLibrary; }
        }

        public ComponentType Component
        {
            get { return ComponentType.FunctionBlock; }
        }

        public BlockState BlockState { get; set; }

        public TypeId TypeId
        {
            get { return Parent.Id; }
        }

        public string FunctionBlockTypeName
        {
            get { return Parent.Id.typeName; }
        }

        public IConsistentNode ConfigRootNode
        {
            get { return ConfigData.GetNode("ConfigParameters"); }
        }

        public object Extension { get; set; }

        public ICollection<IPluginSignalPort> SignalPorts
        {
            get { return OuterPorts.OfType<IPluginSignalPort>().ToList(); }
        }

        /// <summary>
        /// The links of every port of the block and its sub blocks.
        /// </summary>
        public IEnumerable<IPluginLink> AssociatedLinks
        {
            get { return Ports(this).SelectMany(p => p.Links).OfType<IPluginLink>().Distinct(); }
        }

        private static IEnumerable<IPort> Ports(ISubBlock block)
        {
            var outer = block is IBlock ? ((IBlock)block).OuterPorts.OfType<IPort>() : Enumerable.Empty<IPort>();
            return outer.Concat(block.InnerPorts.OfType<IPort>()).Concat(block.SubBlocks.OfType<ISubBlock>().SelectMany(Ports));
        }

        public IConsistentElement GetConfigParameter(string name)
        {
            return ConfigRootNode == null ? null : ConfigRootNode[name];
        }

        public object GetConfigParameterValue(string path)
        {
            var value = ConfigRootNode == null ? null : ConfigRootNode.GetValue(path);
            return value == null ? null : value.Value;
        }

        public object GetProperty(string name)
        {
            var property = GetType().GetProperty(name);
            return property == null ? null : property.GetValue(this, null);
        }
    }

    /// <summary>
    /// A function of a function block, with its function ports.
    /// </summary>
    public class IOFunction : SubBlock
    {
        public IList<IPort> FunctionPorts
        {
            get { return InnerPorts.OfType<IPort>().ToList(); }
        }
    }

    public class FunctionGroup : SubBlock
    {
    }

    /// <summary>
    /// A port of a function: an inner port of its block.
    /// </summary>
    public class FunctionPort : Port, IPluginBasePort
    {
        public FunctionPort()
        {
            IsInnerPort = true;
        }

        public IConsistentNode ConfigurationParameters { get; set; } = new ConsistentNode("ConfigurationParameters");
    }

    public class FunctionSignal : FunctionPort
    {
        public double InitialValue { get; set; }
    }

    public class FunctionEvent : FunctionPort
    {
    }

    /// <summary>
    /// The extension of a crank/cam block: its wavetable data.
    /// </summary>
    public class CrankCamExtension
    {
        public List<WavetableData> WavetableDatas { get; } = new List<WavetableData>();
    }

    public class WavetableData
    {
        public string wavetableContent;

        public string WavetableFilename;
    }

    /// <summary>
    /// The extension of a wavetable output block: its wavetables.
    /// </summary>
    public class WavetableExtension
    {
        public List<object> wavetables = new List<object>();
    }

    public class DigitalWavetable
    {
        public uint[] data;

        public string fileName;
    }

    public class AnalogWavetable
    {
        public double[] data;

        public string fileName;
    }

    /// <summary>
    /// The extension of an input block: its digital filters.
    /// </summary>
    public class DigitalFilterExtension
    {
        public List<DigitalFilter> digitalFilter = new List<DigitalFilter>();
    }

    public class DigitalFilter
    {
        public FilterCharacteristics characteristics;

        public string fileName;

        public double[] data;
    }

    public class FilterCharacteristics
    {
        public FilterCharacteristic name, type, order, sampleRate, passbandFrequency, passbandAttenuation, stopbandFrequency, stopbandAttenuation;
    }

    public class FilterCharacteristic
    {
        public string value;
    }
}

namespace torneTec.HostCoreServer.IOFunctionLibrary.UserFunction
{
    /// <summary>
    /// A custom function description.
    /// </summary>
    public class CustomFunctionType
    {
        public CustomFunctionBlock CustomFunctionBlock { get; set; }
    }

    public class CustomFunctionBlock
    {
        public ElectricalInterface ElectricalInterface { get; set; }
    }

    public class ElectricalInterface
    {
        public List<T_SignalPort> SignalPorts { get; } = new List<T_SignalPort>();

        public HwRequirements HwRequirements { get; set; }
    }

    public class T_SignalPort
    {
        public string Name { get; set; }

        public List<T_ResourceSignal> ResourceSignal { get; } = new List<T_ResourceSignal>();
    }

    public class T_ResourceSignal
    {
        public string ResourceId { get; set; }
    }

    public class HwRequirements
    {
        public List<T_Resource> Resource { get; } = new List<T_Resource>();
    }

    public class T_Resource
    {
        public string Id { get; set; }

        public string ResourceType { get; set; }
    }
}
