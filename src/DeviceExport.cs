/*
 * Writes the device topology into the export document held by ExportData, either as a topology or
 * as a configuration. Each static entry point builds a fresh exporter and runs DoExport. DoExport
 * first walks every device block tree to fill a map from port data to port objects, then walks the
 * trees again to write blocks, pin connectors, port groups and ports. Referenced ports are
 * resolved through that map, so the mapping pass must finish before any port is written. Pins are
 * written before ports because ports refer to pins by identity only, and DeviceConnector groups
 * pins into a tree by their address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.DeviceTopology;
using torneTec.HostCoreServer.DeviceTopology.DataLayer;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	/// <summary>
	/// Holds per-run state in its three fields, so every export call starts with empty maps.
	/// </summary>
	internal class DeviceExport : BaseExport
	{
		#region Constructors/Init

		/// <summary>
		/// Private, so instances come only from the two static entry points, each fixing the mode.
		/// </summary>
		private DeviceExport(ExportData exportData, ExportMode mode)
			: base(exportData, mode)
		{
		}

		public static void ExportTopology(ExportData exportData)
		{
			DeviceExport exporter = new DeviceExport(exportData, ExportMode.Topology);
			exporter.DoExport();
		}

		public static void ExportConfiguration(ExportData exportData)
		{
			DeviceExport exporter = new DeviceExport(exportData, ExportMode.Configuration);
			exporter.DoExport();
		}

		/// <summary>
		/// Recurses through nested port groups so ports at any depth land in devicePortMap. The
		/// indexer is used instead of Add, so a repeated port data key overwrites the earlier entry
		/// rather than throwing.
		/// </summary>
		private void MapDeviceBlock(IEnumerable devicePorts, IEnumerable devicePortGroups)
		{
			DevicePortData devicePortData;

			foreach (IPort port in devicePorts)
			{
				// Use ReflectDeviceData to get devicePortData!
				ReflectDeviceData(port, out devicePortData);
				devicePortMap[devicePortData] = port;
			}

			foreach (DevicePortGroup subGroup in devicePortGroups)
			{
				MapDeviceBlock(subGroup.InnerPorts, subGroup.SubBlocks);
			}
		}

		#endregion

		#region DoExport

		/// <summary>
		/// Returns before writing anything when there is no device topology component or it has no
		/// tree roots, so no empty relation is produced.
		/// </summary>
		private void DoExport()
		{
			ISystemConfigurationComponent component = ExportData.SystemConfiguration.GetComponent(ComponentType.DeviceTopology);

			if ((component == null)||(component.TreeRoots.Count == 0))
			{
				return;
			}

			// Only topology mode wraps the blocks in the resolved-blocks relation. In
			// configuration mode the blocks are written at the current level of the document.
			if(ModeTopology)
			{
				ExportData.StartRelation(XmlNames.ExchangeRelationNameResolvedDeviceBlocks);
			}

			foreach (ITreeItem treeRoot in component.TreeRoots)
			{
				foreach (IBlock deviceBlock in treeRoot.ExistingBlocks)
				{
					MapDeviceBlock(deviceBlock.InnerPorts, deviceBlock.SubBlocks);
				}
			}

			// A second pass is needed because a port may reference a port in another block, and
			// AddDevicePort requires every referenced port to be in devicePortMap already.
			foreach (ITreeItem treeRoot in component.TreeRoots)
			{
				foreach (IBlock deviceBlock in treeRoot.ExistingBlocks)
				{
					AddDeviceBlock(deviceBlock);
				}
			}

			if(ModeTopology)
			{
				ExportData.EndRelation();
			}
		}

		#endregion

		#region  Export

		private void AddDeviceBlock(IBlock block)
		{
			DeviceData deviceData;
			// True means the block's data came from its Configuration rather than its Topology,
			// which marks it as a replacement block.
			bool isReplacementBlock = ReflectDeviceData(block, out deviceData);

			// Skip export of device block,
			// - if we are exporting a topolgoy and the device block is a replacement block or
			// - if we are exporting a configuration and the device block is not part of a ConfiguredBlock.
			if ((ModeTopology && isReplacementBlock) || (ModeConfiguration && !ExportData.SystemConfiguration.IsPartOfConfiguration(block)))
			{
				return;
			}

			// EndEntity below runs whether or not StartEntity returned true, so the two calls stay
			// paired.
			if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeDeviceBlock, block, ExportLevel.All))
			{
				if (!isReplacementBlock)
				{
					// Export Links to ResolvedBlock
					ExportData.StartRelation(XmlNames.ExchangeRelationNameToProviders);
					// deviceTopologyReference is a single object shared by all blocks of this run,
					// so every block links to the same device topology entity.
					if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeDeviceTopology, deviceTopologyReference, ExportLevel.All))
					{
						ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, XmlNames.ExchangeEntityNameDeviceTopology, true); //[Hard-Coded]
						ExportData.StartRelation(XmlNames.ExchangeRelationNameConfigurations, true);
						ExportData.EndRelation();
					}
					ExportData.EndEntity(deviceTopologyReference);
					ExportData.EndRelation();

					MappingRuleHelper.AddPropertiesXPath(block.ConfigData, block, XmlNames.MappingXPathDevice, ExportData);

					// Pins must be written here before the ports, because AddDevicePort throws if
					// a port's pin has not been exported yet.
					if (deviceData.Pins.Any())
					{
						AddDevicePins(deviceData);
					}
					if (deviceData.Ports.Any())
					{
						ExportData.StartRelation(XmlNames.ExchangeRelationNameToProvidedPorts);
						AddDevicePorts(block);
						ExportData.EndRelation();
					}
				}
				else
				{
					// A replacement block gets only an empty device-blocks relation and its mapped
					// properties, with no provider link, pins or ports.
					ExportData.StartRelation(XmlNames.ExchangeRelationNameDeviceBlocks, true);
					ExportData.EndRelation();
					MappingRuleHelper.AddPropertiesXPath(block.ConfigData, block, XmlNames.MappingXPathDevice, ExportData);
				}
			}
			ExportData.EndEntity(block);

			// In configuration mode the block's groups and ports are also passed to AddDevicePorts
			// after the block entity has been closed.
			if(ModeConfiguration)
			{
				AddDevicePorts(block);
			}
		}

		#endregion

		#region Others

		/// <summary>
		/// Reads the non-public DataCluster property, then its Topology value. If that is null it
		/// falls back to Configuration and returns true. A missing property makes GetProperty
		/// return null and the call then throws, and a value of the wrong type throws on the cast
		/// to T.
		/// </summary>
		internal static bool ReflectDeviceData<T>(object invokeObject, out T deviceData) where T : class
		{
			PropertyInfo dataClusterPropertyInfo = invokeObject.GetType().GetProperty("DataCluster", BindingFlags.NonPublic | BindingFlags.Instance);
			object dataCluster = dataClusterPropertyInfo.GetGetMethod(true).Invoke(invokeObject, new object[] {});

			PropertyInfo topologyPropertyInfo = dataCluster.GetType().GetProperty("Topology", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			deviceData = (T)topologyPropertyInfo.GetGetMethod(true).Invoke(dataCluster, new object[] {});
			if (deviceData == null)
			{
				PropertyInfo configurationPropertyInfo = dataCluster.GetType().GetProperty("Configuration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				deviceData = (T)configurationPropertyInfo.GetGetMethod(true).Invoke(dataCluster, new object[] {});
				// deviceData is ConfigurationData
				return true;
			}
			// deviceData is TopologyData
			return false;
		}

		#endregion

		#region AddDevicePins

		/// <summary>
		/// The connector tree is cached per DeviceData in deviceConnectors. Every address element
		/// except the last names a connector level, and the pin is attached to the innermost one.
		/// For elements "A","B","3" the pin goes under root → "A" → "B". A single-element address
		/// attaches the pin to the root.
		/// </summary>
		private void AddDevicePins(DeviceData deviceData)
		{
			DeviceConnector rootConnector;

			if (!deviceConnectors.TryGetValue(deviceData, out rootConnector))
			{
				rootConnector = new DeviceConnector();
				deviceConnectors.Add(deviceData, rootConnector);
			}

			foreach (DevicePinData pin in deviceData.Pins)
			{
				string[] addressParts = pin.Address.Elements.ToArray();
				DeviceConnector connector = rootConnector;
				for (int index = 0; index < addressParts.Length - 1; index++)
				{
					connector = connector.GetConnector(addressParts[index]);
				}
				connector.AddPin(pin);
			}

			AddConnector(rootConnector);
		}

		/// <summary>
		/// The root connector is never an entity itself; only its children are written. An empty
		/// connector produces no relation at all.
		/// </summary>
		private void AddConnector(DeviceConnector deviceConnector)
		{
			if (!deviceConnector.HasChildren())
			{
				return;
			}

			ExportData.StartRelation(XmlNames.ExchangeRelationNameToProvidedPins);
			foreach (Pair<string, DeviceConnector> namedConnector in deviceConnector.GetConnectors())
			{
				// Unlike the other calls, the result of StartEntity is not checked here, so the
				// name is always written.
				ExportData.StartEntity(XmlNames.ExchangeEntityTypeDeviceConnector, namedConnector.Second, ExportLevel.All);	  // equals ExportLevel.Access
				ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, namedConnector.First, true);
				AddConnector(namedConnector.Second);
				ExportData.EndEntity(namedConnector.Second);
			}
			foreach (DevicePinData pinData in deviceConnector.GetPins())
			{
				// Joins the device name and each address element with backslashes. For device
				// "Dev" with elements "A","3" this gives "Dev\A\3".
				string nameWithDevice = pinData.Address.Elements.Aggregate(pinData.Device.Name, (current, addressElement) => current + @"\" + addressElement);
				ExportData.DevicePins.Add(nameWithDevice, pinData);

				if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeDevicePin, pinData, ExportLevel.All))
				{
					ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, pinData.Name, true);
				}
				ExportData.EndEntity(pinData);
			}
			ExportData.EndRelation();
		}

		#endregion

		#region AddDevicePorts

		/// <summary>
		/// Port groups are handled first, each recursively, then the block's own inner ports.
		/// </summary>
		private void AddDevicePorts(ISubBlock block)
		{
			foreach (DevicePortGroup portGroup in block.SubBlocks)
			{
				DeviceGroupData data;
				bool isReplacementGroup = ReflectDeviceData(portGroup, out data);

				// Topology mode drops replacement groups. Configuration mode drops groups outside
				// the configuration, and topology mode keeps every non-replacement group.
				if (ModeTopology && isReplacementGroup)
				{
					continue;
				}
				if (!ModeConfiguration || ExportData.SystemConfiguration.IsPartOfConfiguration(portGroup))
				{
					if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeDevicePortGroup, portGroup, ExportLevel.All))
					{
						ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, portGroup.Name, true);
						if (isReplacementGroup)
						{
							// A replacement group only points to its encompassing sub-block, which
							// is the block passed in, not the group itself.
							ExportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
							IdentifyDeviceSubBlock(block, ExportData);
							ExportData.EndRelation();
						}
						else
						{
							ExportData.StartRelation(XmlNames.ExchangeRelationNameToProvidedElements);
							AddDevicePorts(portGroup);
							ExportData.EndRelation();
						}
					}
					ExportData.EndEntity(portGroup);
					if(ModeConfiguration)
					{
						// As for blocks, configuration mode also passes the group's contents
						// through AddDevicePorts after its entity has been closed.
						AddDevicePorts(portGroup);
					}
				}
			}

			foreach (DevicePort innerPort in block.InnerPorts)
			{
				AddDevicePort(innerPort);
			}
		}

		private void AddDevicePort(IPort devicePort)
		{
			DevicePortData devicePortData;
			bool isReplacementPort = ReflectDeviceData(devicePort, out devicePortData);

			if ((ModeTopology && isReplacementPort) || (ModeConfiguration && !ExportData.SystemConfiguration.IsPartOfConfiguration(devicePort)))
			{
				return;
			}

			if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeDevicePort, devicePort, ExportLevel.All))
			{
				// AttributesDataSet is not reached through the public type, so it is read by
				// reflection like the data cluster.
				PropertyInfo attributesDataSetPropertyInfo = devicePortData.GetType().GetProperty("AttributesDataSet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				ConsistentNode attributesDataSet = (ConsistentNode)attributesDataSetPropertyInfo.GetGetMethod(true).Invoke(devicePortData, new object[] { });

				object type;
				// The device type comes from the port's main block and is formatted into the port
				// XPath. Without a type the export stops with an exception.
				if (!NavigateConsistentNodes.TryGetConsistentValue(devicePort.MainBlock.ConfigData, out type, "DeviceAttributes/DeviceType"))	 // DeviceTopology/DeviceAttributes/DeviceType
				{
					throw new Exception("Device block of port has no type");
				}

				
				MappingRuleHelper.AddPropertiesXPath(attributesDataSet, devicePortData, string.Format(XmlNames.MappingXPathDevicePort, type), ExportData);
				AddDevicePortUserAttributes(devicePortData);

				if (isReplacementPort)
				{
					ExportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
					IdentifyDeviceSubBlock(devicePort.Parent, ExportData);
					ExportData.EndRelation();
				}

				if (devicePortData.ReferencePorts.Any())
				{
					ExportData.StartRelation(XmlNames.ExchangeRelationNameToReferencedPorts);
					foreach (DevicePortData portData in devicePortData.ReferencePorts)
					{
						IPort referencedPort;
						// Every referenced port must have been collected in the first pass;
						// otherwise the export throws.
						if (!devicePortMap.TryGetValue(portData, out referencedPort))
						{
							throw new Exception("DevicePort is not available in DevicePortMap");
						}
						IdentifyPort(referencedPort, ExportData);
					}
					ExportData.EndRelation();
				}

				if (devicePortData.Pins.Any())
				{
					ExportData.StartRelation(XmlNames.ExchangeRelationNameToAssignedPins);
					foreach (DevicePinData devicePinData in devicePortData.Pins)
					{
						// With Identifying level, a true result means the pin was not written
						// earlier, which breaks the pins-before-ports order and throws.
						if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeDevicePin, devicePinData , ExportLevel.Identifying))
						{
							throw new Exception("All device pins should have been exported before the device ports.");
						}
						// DevicePin written previously
						ExportData.EndEntity();
					}
					ExportData.EndRelation();
				}

				// Links are only collected here and written later by other export code.
				foreach (ILink link in devicePort.Links)
				{
					// will be written in DeviceToAndFromTargetPort
					ExportData.LogicalElectricalLinks.Add(link);
				}
			}
			ExportData.EndEntity(devicePort);
		}

		/// <summary>
		/// Each user attribute name is looked up again, and names without a value are skipped.
		/// </summary>
		private void AddDevicePortUserAttributes(DevicePortData devicePortData)
		{
			IConsistentNode userAttributes = devicePortData.UserAttributesDataSet;

			if (((ICollection<IConsistentElement>)userAttributes).Count == 0)
			{
				return;
			}

			foreach (string attributeName in ((INamedElementCollection<IConsistentElement>)userAttributes).Names)
			{
				IConsistentValue cValue;
				if (userAttributes.TryGetValue(attributeName, out cValue))
				{
					ExportData.WriteProperty(attributeName, cValue.Value, false, true);
				}
			}
		}

		/// <summary>
		/// Writes a reference to the port by name, followed by the chain of its encompassing
		/// sub-blocks up to the device block.
		/// </summary>
		public static void IdentifyPort(IPort port, ExportData exportData)
		{
			if ((port == null) || (exportData == null))
			{
				throw new ArgumentNullException();
			}

			if (exportData.StartEntity(XmlNames.ExchangeEntityTypeDevicePort, port, ExportLevel.Identifying))
			{
				exportData.WriteProperty(XmlNames.ExchangePropertyNameName, port.Name, true);
				exportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
				IdentifyDeviceSubBlock(port.Parent, exportData);
				exportData.EndRelation();
			}
			exportData.EndEntity();
		}

		public static void IdentifyDeviceSubBlock(ISubBlock block, ExportData exportData)
		{
			if ((block == null) || (exportData == null))
			{
				throw new ArgumentNullException();
			}

			// A sub-block without a parent is the device block; any other is a port group.
			// Recursion climbs until the root. For a port in group G of block B the chain is G →
			// B, and B ends with an empty device-blocks relation.
			string entityType = (block.ParentBlock == null)
								? XmlNames.ExchangeEntityTypeDeviceBlock
								: XmlNames.ExchangeEntityTypeDevicePortGroup;
			if (exportData.StartEntity(entityType, block, ExportLevel.Identifying))
			{
				exportData.WriteProperty(XmlNames.ExchangePropertyNameName, block.Name, true);

				if (block.ParentBlock != null)
				{
					exportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
					IdentifyDeviceSubBlock(block.ParentBlock, exportData);
					exportData.EndRelation();
				}
				else
				{
					exportData.StartRelation(XmlNames.ExchangeRelationNameDeviceBlocks, true);
					exportData.EndRelation();
				}
			}
			exportData.EndEntity();
		}

		#endregion

		#region Fields

		/// <summary>
		/// Filled by MapDeviceBlock and read by AddDevicePort to turn referenced port data back
		/// into ports.
		/// </summary>
		private readonly Dictionary<DevicePortData, IPort> devicePortMap = new Dictionary<DevicePortData, IPort>();
		private readonly Dictionary<DeviceData, DeviceConnector> deviceConnectors = new Dictionary<DeviceData, DeviceConnector>();
		private readonly object deviceTopologyReference = new object();

		#endregion
	}

	/// <summary>
	/// A node in a pin tree keyed by connector name. Pins are kept in a set, so adding the same pin
	/// twice stores it once.
	/// </summary>
	public class DeviceConnector
	{
		private readonly Dictionary<string, DeviceConnector> deviceConnectors = new Dictionary<string, DeviceConnector>();
		private readonly HashSet<DevicePinData> devicePins = new HashSet<DevicePinData>();

		/// <summary>
		/// Creates the named child on first request, so repeated address prefixes share one node.
		/// </summary>
		public DeviceConnector GetConnector(string name)
		{
			DeviceConnector subConnector;
			if (!deviceConnectors.TryGetValue(name, out subConnector))
			{
				subConnector = new DeviceConnector();
				deviceConnectors.Add(name, subConnector);
			}
			return subConnector;
		}

		/// <summary>
		/// True when the node holds either pins or child connectors; AddConnector uses this to skip
		/// empty nodes.
		/// </summary>
		public bool HasChildren()
		{
			return devicePins.Any() || deviceConnectors.Any();
		}

		public IEnumerable<Pair<string, DeviceConnector>> GetConnectors()
		{
			return deviceConnectors.Select(keyValuePair => new Pair<string, DeviceConnector>(keyValuePair.Key, keyValuePair.Value));
		}

		public IEnumerable<DevicePinData> GetPins()
		{
			return devicePins;
		}

		public void AddPin(DevicePinData pin)
		{
			devicePins.Add(pin);
		}
	}
}
