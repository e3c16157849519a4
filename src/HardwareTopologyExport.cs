/*
 * Builds the hardware topology part of an exchange export from the tree of the configuration's
 * HardwareTopology component. DoExport first reaches, by reflection, through the component's
 * Topology and HWTopology objects and builds a closure that parses each module's internal wiring
 * text. It then walks the tree through the recursive AddHardwareItem, which picks an entity type
 * per item through GenerateType and adds connectors, network ports, potentials, slots and pins.
 * Connector pin references are shared between AddConnectors and the wiring closure through the
 * connectorPins map, so a slot pin and its connector pin point at the same entity. The whole tree
 * is built in memory first and only then written, so every deferred property action runs after all
 * items exist.
 */
namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    using System.Collections.Generic;
    using torneTec.HostCoreServer;
    using torneTec.HostCoreServer.SystemConfiguration;
    using System;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Linq;

    /// <summary>
    /// Callers use only the static Export method; each call makes a fresh instance, so
    /// connectorPins and the wiring closure never carry over from one export to the next.
    /// </summary>
    internal class HardwareTopologyExport : BaseExport
    {
        /// <summary>
        /// Tree item type names, compared against ITreeItem.TreeItemType; the switch statements in
        /// AddHardwareItem and GenerateType branch on them.
        /// </summary>
        private const string HwSystem = "System";
        private const string HwCn = "CN";
        private const string HwRtpc = "Rtpc";
        private const string HwRack = "Rack";
        private const string HwUnit = "Unit";
        private const string HwIocNetRouter = "IocNetRouter";
        private const string HwNetc = "Netc";
        private const string HwNode = "IONode";
        private const string HwComponent = "IOComponent";
        private const string HwChannel = "IOChannel";
        private const string HwAngleUnitSet = "AngleUnitSet";
        private const string HwAngleUnit = "AngleUnit";

        /// <summary>
        /// For each unit, keyed by the unit export item's reference, maps a pin name such as
        /// "X1,A7" to the object used as that connector pin's entity reference. AddConnectors runs
        /// for a unit before its children are visited, so the wiring closure usually finds the IPin
        /// stored here and its slot pins reference the same connector pin entity.
        /// </summary>
        private readonly Dictionary<object, Dictionary<string, object>> connectorPins = new Dictionary<object, Dictionary<string, object>>();
        /// <summary>
        /// Set by DoExport before any tree item is visited; AddHardwareItem calls it for routers
        /// and IO nodes, passing the parent export item as the unit.
        /// </summary>
        private Action<ITreeItem, ExportItem> internalWiringAction;
        /// <summary>
        /// The Unit and IONode values are used as format strings: GenerateType puts a DS number
        /// into them. System and CN have no entry and are handled before any lookup; any other type
        /// missing from this map makes the lookup throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            { "Rack", XmlNames.ExchangeEntityTypeRack },
            { "Rtpc", XmlNames.ExchangeEntityTypeRtpc },
            { "Unit", XmlNames.ExchangeEntityTypeIOUnit },
            { "IocNetRouter", XmlNames.ExchangeEntityTypeIocNetRouter },
            { "Netc", XmlNames.ExchangeEntityTypeNetc },
            { "IONode", XmlNames.ExchangeEntityTypeIOBoard },
            { "IOComponent", XmlNames.ExchangeEntityTypeIOChannelSet },
            { "IOChannel", XmlNames.ExchangeEntityTypeIOChannel },
            { "AngleUnitSet", XmlNames.ExchangeEntityTypeAngleUnitSet },
            { "AngleUnit", XmlNames.ExchangeEntityTypeAngleUnit }
        };

        private HardwareTopologyExport(ExportData exportData) : base(exportData, ExportMode.Topology)
        {
        }

        /// <summary>
        /// Single entry point; the export writes straight into exportData and returns nothing.
        /// </summary>
        public static void Export(ExportData exportData)
        {
            var exporter = new HardwareTopologyExport(exportData);
            exporter.DoExport();
        }

        private void DoExport()
        {
            // Without a hardware topology component nothing is written, not even the
            // ResolvedHardwareSystems relation.
            var component = ExportData.SystemConfiguration.GetComponent(ComponentType.HardwareTopology);
            if (component == null)
            {
                return;
            }
            PropertyInfo topologyPropertyInfo;
            // Each missing step of the Topology then HWTopology chain throws, and the catch below
            // logs and returns before any output is started. The try covers only this setup;
            // exceptions thrown later by the closure or by AddHardwareItem are not caught here.
            try
            {
                topologyPropertyInfo = component.GetType().GetProperty("Topology", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (topologyPropertyInfo == null)
                {
                    throw new Exception("No Topology found in the Hardware Topology Component");
                }
                var topologyObject = topologyPropertyInfo.GetValue(component, null);
                if (topologyObject == null)
                {
                    throw new Exception("No Topology found in the Hardware Topology Component");
                }
                topologyPropertyInfo = topologyObject.GetType().GetProperty("HWTopology", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (topologyPropertyInfo == null)
                {
                    throw new Exception("No HWTopology found in the Hardware Topology Component");
                }
                topologyObject = topologyPropertyInfo.GetValue(topologyObject, null);
                if (topologyObject == null)
                {
                    throw new Exception("No HWTopology found in the Hardware Topology Component");
                }
                // Where is deferred, so this sequence is filtered again on every First call inside
                // the closure; it holds every GetHWObject overload of the topology object.
                IEnumerable<MethodInfo> topologyMethods = topologyObject.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == "GetHWObject");
                // Matches entries of the form whitespace, "slot,slotPin;connector,pin". For
                // example " 3,12;X1,A7" gives slot 3, slot pin 12, connector X1 and pin A7. The
                // connector is uppercase letters and digits, and the pin is one uppercase letter
                // followed by digits. An entry with no whitespace before it is not matched.
                var inventoryRegex = new Regex(@"\s([0-9]+),([0-9]+);([A-Z0-9]+),([A-Z][0-9]+)");
                internalWiringAction = (sourceItem, unitItem) =>
                {
                    PropertyInfo modulePositionPropertyInfo = sourceItem.GetType().GetProperty("ModulePosition", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    var modulePosition = modulePositionPropertyInfo.GetValue(sourceItem, null);
                    // The overload is chosen by comparing its first parameter type with the base
                    // type of the module position's runtime type, not with the runtime type
                    // itself.
                    MethodInfo methodInfo = topologyMethods.First(m => m.GetParameters().First().ParameterType == modulePosition.GetType().BaseType);
                    var resolvedObject = methodInfo.Invoke(topologyObject, new[] { modulePosition });
                    MethodInfo inventoryMethodInfo = resolvedObject.GetType().GetMethod("GetInventoryData");
                    // The resolved hardware object is asked for its "InternalWiring" inventory
                    // entry; if there is none, no connectors or slots are added for this module.
                    var inventoryData = (string)inventoryMethodInfo.Invoke(resolvedObject, new object[] { "InternalWiring" });
                    if (inventoryData == null)
                    {
                        return;
                    }
                    // Wiring is attached only when the parent export item's reference is a tree
                    // item of type Unit. The check uses the source item's type, not the export
                    // type, so a Unit exported as an Rtpc also passes.
                    var unit = unitItem.Reference as ITreeItem;
                    if (unit == null || unit.TreeItemType != HwUnit)
                    {
                        return;
                    }
                    Dictionary<string, object> unitPins;
                    if (!connectorPins.TryGetValue(unit, out unitPins))
                    {
                        unitPins = new Dictionary<string, object>();
                        connectorPins.Add(unit, unitPins);
                    }
                    // Every lookup below goes by type and name, so a connector, pin or slot named
                    // again by a later match, or by another module of the same unit, is reused
                    // rather than duplicated. With " 3,12;X1,A7" the unit gets ConnectorX1 with
                    // pin A7, and Slot3 with slot pin 12, which references that connector pin.
                    for (var match = inventoryRegex.Match(inventoryData); match.Success; match = match.NextMatch())
                    {
                        string slotNumber = match.Groups[1].Value;
                        string slotPinNumber = match.Groups[2].Value;
                        string connectorName = match.Groups[3].Value;
                        string connectorPin = match.Groups[4].Value;
                        // Same "connector,pin" form as IPin.Name in AddConnectors, so both paths
                        // use the same key in unitPins.
                        string pinName = string.Format("{0},{1}", connectorName, connectorPin);
                        ExportItem connectorItem;
                        if (!unitItem.TryGetFirstChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeConnector, "Connector" + connectorName, out connectorItem))
                        {
                            connectorItem = unitItem.AddChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeConnector, "Connector" + connectorName, null, true);
                            connectorItem.PropertyAction = () => ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, connectorName, true);
                        }
                        object connectorPinReference;
                        if (!unitPins.TryGetValue(pinName, out connectorPinReference))
                        {
                            // A fresh object serves as the pin's identity when AddConnectors has
                            // not registered a real pin under this name.
                            connectorPinReference = new object();
                            unitPins.Add(pinName, connectorPinReference);
                        }
                        ExportItem connectorPinItem;
                        if (!connectorItem.TryGetFirstChild(XmlNames.ExchangeRelationNameToContainedPins, XmlNames.ExchangeEntityTypeConnectorPin, connectorPin, out connectorPinItem))
                        {
                            connectorPinItem = connectorItem.AddChild(XmlNames.ExchangeRelationNameToContainedPins, XmlNames.ExchangeEntityTypeConnectorPin, connectorPin, connectorPinReference, true);
                            connectorPinItem.PropertyAction = () => ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, connectorPin, true);
                        }
                        ExportItem slotItem;
                        if (!unitItem.TryGetFirstChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeSlot, "Slot" + slotNumber, out slotItem))
                        {
                            slotItem = unitItem.AddChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeSlot, "Slot" + slotNumber, null, true);
                            slotItem.PropertyAction = () => ExportData.WriteProperty(XmlNames.ExchangePropertyNameNumber, slotNumber, true);
                        }
                        ExportItem slotPinItem;
                        if (!slotItem.TryGetFirstChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeSlotPin, slotPinNumber, out slotPinItem))
                        {
                            slotPinItem = slotItem.AddChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeSlotPin, slotPinNumber, null, true);
                            // Runs at write time and writes the slot pin number plus a reference
                            // chain: connector pin, its connector, then the owning unit, each at
                            // identifying level only.
                            slotPinItem.PropertyAction = () =>
                            {
                                ExportData.WriteProperty(XmlNames.ExchangePropertyNameNumber, slotPinNumber, true);
                                ExportData.StartRelation(XmlNames.ExchangeRelationNameToReferencedElements);
                                if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeConnectorPin, connectorPinReference, ExportLevel.Identifying))
                                {
                                    ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, connectorPin, true);
                                    ExportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort);
                                    if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeConnector, null, ExportLevel.Identifying))
                                    {
                                        ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, connectorName, true);
                                        ExportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
                                        // A true result is treated as an error: the unit is
                                        // expected to have been exported before this reference is
                                        // written, because slot pins are written as the unit's
                                        // descendants.
                                        if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeIOUnit, unit, ExportLevel.Identifying))
                                        {
                                            throw new Exception("Unit referenced that should have been exported earlier.");
                                        }
                                        ExportData.EndEntity(unit);
                                        ExportData.EndRelation();
                                    }
                                    ExportData.EndEntity();
                                    ExportData.EndRelation();
                                }
                                ExportData.EndEntity(connectorPinReference);
                                ExportData.EndRelation();
                            };
                        }
                    }
                };
            }
            catch (Exception exception)
            {
                // After logging, no relation is started, so the export then holds no hardware
                // systems at all.
                Console.Error.WriteLine("Error while reflecting the hardware topology: " + exception.Message);
                return;
            }
            ExportData.StartRelation(XmlNames.ExchangeRelationNameResolvedHardwareSystems);
            // A synthetic root collects the top-level items; only its ProvidedElements children
            // are written, so the root itself never appears in the output.
            var rootItem = new ExportItem();
            foreach (ITreeItem sourceItem in component.TreeRoots)
            {
                AddHardwareItem(sourceItem, rootItem);
            }
            // Writing happens only after the whole tree is built, so property actions such as slot
            // pin references see every connector and pin already added.
            foreach (var child in rootItem.Children(XmlNames.ExchangeRelationNameToProvidedElements))
            {
                child.Write(ExportData);
            }
            ExportData.EndRelation();
        }

        /// <summary>
        /// Adds one tree item and, recursively, its subtree under parent. When the item is not
        /// added (System, CN, channel 5 of a 2671), item stays equal to parent, so its children
        /// attach one level higher. A disabled item is skipped together with its whole subtree.
        /// </summary>
        private void AddHardwareItem(ITreeItem sourceItem, ExportItem parent)
        {
            if (sourceItem.State == ItemState.Disabled)
            {
                return;
            }
            var nodeType = sourceItem.TreeItemType;
            var properties = sourceItem.Properties;
            // Computed before the switch, so any type without a TypeNames entry (other than System
            // and CN) throws here, even for items that would otherwise be reshaped.
            var destTypeName = GenerateType(sourceItem);
            var item = parent;
            // The filter is inserted into the mapping XPath next to nodeType: a DS number,
            // optionally followed by the parent component's name for channels.
            var filter = string.Empty;
            Action customPropertyAction = () => { };
            var addItem = true;
            switch (nodeType)
            {
                case HwSystem:
                    addItem = false;
                    break;
                case HwUnit:
                    // A unit with a CN child is exported as an Rtpc and takes its properties from
                    // the CN; the CN itself is skipped further down, so its children land directly
                    // under the Rtpc item.
                    var cn = sourceItem.SubTreeItems.Cast<ITreeItem>().FirstOrDefault(treeItem => treeItem.TreeItemType == HwCn);
                    if (cn != null)
                    {
                        nodeType = HwRtpc;
                        properties = cn.Properties;
                    }
                    else
                    {
                        filter = GetDsNumber(sourceItem);
                    }
                    break;
                case HwCn:
                    addItem = false;
                    break;
                case HwIocNetRouter:
                    // Wiring is parsed against the parent before any retyping. Under an Rtpc the
                    // router becomes a Netc, which gets four network ports instead of two.
                    internalWiringAction(sourceItem, parent);
                    if (!parent.Type.Equals(XmlNames.ExchangeEntityTypeRtpc))
                    {
                        break;
                    }
                    nodeType = HwNetc;
                    destTypeName = TypeNames[nodeType];
                    break;
                case HwNode:
                    // The wiring call uses the original parent, before a 2907 board is moved one
                    // level up to its grandparent.
                    internalWiringAction(sourceItem, parent);
                    filter = GetDsNumber(sourceItem);
                    switch (filter)
                    {
                        case "2907":
                            parent = parent.Parent;
                            break;
                    }
                    break;
                case HwComponent:
                    filter = GetDsNumber(sourceItem);
                    break;
                case HwChannel:
                    object dsNumber;
                    // A channel without DsNumber keeps an empty filter, gets no Number property,
                    // is not regrouped into a channel set and has no ReferenceParent entry.
                    if (properties.TryGetConsistentValue(out dsNumber, "DsNumber"))
                    {
                        filter = Convert.ToString(dsNumber, ApplicationDataExporter.UsedCulture);
                        // DS number 2502 turns the channel into an angle unit; it is still
                        // grouped, but into an angle unit set.
                        if (filter == "2502")
                        {
                            nodeType = HwAngleUnit;
                            destTypeName = TypeNames[nodeType];
                        }
                        object number;
                        if (!properties.TryGetConsistentValue(out number, "CHANNEL_NUMBER"))
                        {
                            throw new Exception("Channel number not found for channel");
                        }
                        // A CHANNEL_NUMBER outside the Int16 range makes Convert.ToInt16 throw
                        // OverflowException.
                        int channelNumber = Convert.ToInt16(number);
                        switch (filter)
                        {
                            case "2672":
                                // Channels fold onto 1 and 2: channel 3 gives 1 + 2 % 2 = 1, and
                                // channel 4 gives 1 + 3 % 2 = 2.
                                channelNumber = 1 + (channelNumber - 1) % 2;
                                break;
                            case "2671":
                                if (channelNumber == 5)
                                {
                                    // Channel 5 is not exported, but it is still recorded in
                                    // ReferenceParent and its children are still visited, attached
                                    // to the channel set.
                                    addItem = false;
                                }
                                break;
                            case "2680":
                                // The thresholds are sorted from high to low, so the first one not
                                // above the channel number marks the start of its block, and the
                                // channel is renumbered from 1 within that block. For example, 60
                                // matches 59 and gives 60 - 58 = 2, and 154 gives 1. A number
                                // below 1 matches nothing and stays unchanged.
                                foreach (var threshold in new[] { 154, 152, 150, 145, 139, 121, 101, 71, 59, 52, 44, 29, 1 })
                                {
                                    if (channelNumber >= threshold)
                                    {
                                        channelNumber = channelNumber - (threshold - 1);
                                        break;
                                    }
                                }
                                break;
                        }
                        if (filter != "2502")
                        {
                            // The closure captures channelNumber after the renumbering above, so
                            // the written Number is the folded value.
                            customPropertyAction = () => ExportData.WriteProperty("Number", channelNumber, true);
                        }
                        else
                        {
                            // Writes the speed ranges as "[min; max]" text; a value the lookup
                            // leaves null is formatted as empty text.
                            customPropertyAction = () =>
                            {
                                object speed360Min;
                                properties.TryGetConsistentValue(out speed360Min, "SPEED_360/MIN");
                                object speed360Max;
                                properties.TryGetConsistentValue(out speed360Max, "SPEED_360/MAX");
                                object speed720Min;
                                properties.TryGetConsistentValue(out speed720Min, "SPEED_720/MIN");
                                object speed720Max;
                                properties.TryGetConsistentValue(out speed720Max, "SPEED_720/MAX");
                                ExportData.WriteProperty("Speed360", string.Format("[{0}; {1}]", speed360Min, speed360Max), false);
                                ExportData.WriteProperty("Speed720", string.Format("[{0}; {1}]", speed720Min, speed720Max), false);
                            };
                        }
                        // Channels not already inside a channel set are grouped into one under the
                        // parent. The first existing set of the right type is reused, except for
                        // 2907, which always gets a new set per channel. The set takes its mapped
                        // properties from the channel's properties with an IOComponent XPath.
                        if (!parent.Type.Equals(XmlNames.ExchangeEntityTypeIOChannelSet))
                        {
                            string componentSetEntityType = filter != "2502" ? XmlNames.ExchangeEntityTypeIOChannelSet : XmlNames.ExchangeEntityTypeAngleUnitSet;
                            ExportItem channelSetItem;
                            if (filter == "2907" || !parent.TryGetFirstChild(XmlNames.ExchangeRelationNameToProvidedElements, componentSetEntityType, out channelSetItem))
                            {
                                var componentChannelSetReference = new object();
                                parent = parent.AddChild(XmlNames.ExchangeRelationNameToProvidedElements, componentSetEntityType, componentChannelSetReference, true);
                                // Copied so the closure keeps the DS number alone, because filter
                                // may still get the component name appended below.
                                var channelSetFilter = filter;
                                parent.PropertyAction = () => MappingRuleHelper.AddPropertiesXPath(properties, sourceItem, string.Format(XmlNames.MappingXPathHardwareTopology, HwComponent, channelSetFilter), ExportData);
                            }
                            else
                            {
                                parent = channelSetItem;
                            }
                        }
                        // Records, for the channel's source item, the reference of the set or
                        // parent it ends up under.
                        ExportData.ReferenceParent.Add(sourceItem, parent.Reference);
                    }
                    if (sourceItem.Parent.TreeItemType == HwComponent)
                    {
                        // For example, a channel of DS number 2672 inside a component named C1
                        // gets the filter "2672 C1". This also runs when there is no DsNumber,
                        // which gives " C1".
                        filter += " " + sourceItem.Parent.Name;
                    }
                    break;
            }
            if (addItem)
            {
                // The source item itself becomes the export item's reference; this is the
                // reference the wiring closure later checks for type Unit.
                item = parent.AddChild(XmlNames.ExchangeRelationNameToProvidedElements, destTypeName, sourceItem, true);
                item.PropertyAction = () =>
                {
                    customPropertyAction();
                    MappingRuleHelper.AddPropertiesXPath(properties, sourceItem, string.Format(XmlNames.MappingXPathHardwareTopology, nodeType, filter), ExportData);
                };
                switch (nodeType)
                {
                    case HwIocNetRouter:
                    case HwNetc:
                        // Ports are numbered from 1: a router gets ports 1 and 2, and a Netc gets
                        // ports 1 to 4. Each closure captures its own copy of the loop number.
                        int networkPorts = (nodeType.Equals(HwIocNetRouter) ? 2 : 4);
                        for (int currentNumber = 1; currentNumber < networkPorts + 1; ++currentNumber)
                        {
                            var portNumber = currentNumber;
                            var networkPortItem = item.AddChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeNetworkPort, null, true);
                            networkPortItem.PropertyAction = () => ExportData.WriteProperty(XmlNames.ExchangePropertyNameNumber, portNumber, true);
                        }
                        break;
                    case HwUnit:
                        // Only units without a CN reach here. Connectors are added before the
                        // children are visited, so pins are in connectorPins before any child
                        // module's wiring is parsed.
                        AddConnectors(sourceItem, item);
                        break;
                    case HwChannel:
                        AddPotentials(sourceItem, item);
                        break;
                }
            }
            // Rtpc items and all other types visit their children in source order.
            if (nodeType != HwUnit)
            {
                foreach (ITreeItem childItem in sourceItem.SubTreeItems)
                {
                    AddHardwareItem(childItem, item);
                }
            }
            else
            {
                // Under a plain unit, routers are visited first and all other children after. In
                // this branch nodeType is always Unit, so the second filter keeps exactly the
                // non-router children and each child is visited once.
                foreach (ITreeItem childItem in sourceItem.SubTreeItems.Cast<ITreeItem>().Where(treeItem => treeItem.TreeItemType == HwIocNetRouter))
                {
                    AddHardwareItem(childItem, item);
                }
                foreach (ITreeItem childItem in sourceItem.SubTreeItems.Cast<ITreeItem>().Where(treeItem => nodeType != HwUnit || treeItem.TreeItemType != HwIocNetRouter))
                {
                    AddHardwareItem(childItem, item);
                }
            }
        }

        /// <summary>
        /// Reads the private "position" field and its DSNumber property by reflection and formats
        /// the value with the exporter's culture. Returns an empty string when the field or the
        /// property is absent.
        /// </summary>
        private static string GetDsNumber(ITreeItem sourceItem)
        {
            var type = sourceItem.GetType();
            var dsNumberString = string.Empty;
            var positionFieldInfo = type.GetField("position", BindingFlags.NonPublic | BindingFlags.Instance);
            if (positionFieldInfo != null)
            {
                var position = positionFieldInfo.GetValue(sourceItem);
                var dsNumberPropertyInfo = position.GetType().GetProperty("DSNumber", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (dsNumberPropertyInfo != null)
                {
                    var getMethod = dsNumberPropertyInfo.GetGetMethod(true);
                    var dsNumber = getMethod.Invoke(position, new object[0]);
                    dsNumberString = Convert.ToString(dsNumber, ApplicationDataExporter.UsedCulture);
                }
            }
            return dsNumberString;
        }

        /// <summary>
        /// Returns the exchange entity type for a tree item. System and CN yield empty strings
        /// because those items are never added.
        /// </summary>
        private static string GenerateType(ITreeItem sourceItem)
        {
            string nodeType = sourceItem.TreeItemType;
            switch (nodeType)
            {
                case HwSystem:
                    return string.Empty;
                case HwCn:
                    return string.Empty;
                case HwUnit:
                    var cn = sourceItem.SubTreeItems.Cast<ITreeItem>().FirstOrDefault(treeItem => treeItem.TreeItemType == HwCn);
                    if (cn != null)
                    {
                        return TypeNames[HwRtpc];
                    }
                    var dsnumberString = GetDsNumber(sourceItem);
                    // DS numbers 1 and 4 are replaced by 2702 and 2703 before they are put into
                    // the unit's type format; any other value, including an empty one, is used as
                    // it is.
                    switch (dsnumberString)
                    {
                        case "1":
                            dsnumberString = "2702";
                            break;
                        case "4":
                            dsnumberString = "2703";
                            break;
                    }
                    return string.Format(TypeNames[nodeType], dsnumberString);
                case HwNode:
                    return string.Format(TypeNames[nodeType], GetDsNumber(sourceItem));
                default:
                    return TypeNames[nodeType];
            }
        }

        /// <summary>
        /// Walks the unit's subtree: channel items contribute their pins, and every other item is
        /// searched recursively with the same unit item. Subtrees below a channel are not searched.
        /// </summary>
        private void AddConnectors(ITreeItem sourceItem, ExportItem unitItem)
        {
            Dictionary<string, object> unitPins;
            foreach (ITreeItem childItem in sourceItem.SubTreeItems)
            {
                if (childItem.TreeItemType == HwChannel)
                {
                    var channelItem = childItem as IChannel;
                    if (channelItem == null)
                    {
                        // An item typed as a channel that does not implement IChannel stops the
                        // export; this is outside DoExport's try, so it is not logged there.
                        throw new Exception("Connector pins exist only for channels");
                    }
                    if (!channelItem.Pins.Any())
                    {
                        // A channel with no pins is skipped, and the channels and subtrees that follow it are still
                        // visited for connectors. Pin names are expected in the form
                        // "connector,pin", for example "X1,A7", where "X1" is the connector and "A7" the pin. A name
                        // without exactly one comma skips only that pin, after logging to the error stream. Pins are keyed
                        // by their full name in the unit's map, the same key format the internal wiring parser builds. A
                        // pin is added to that map only if the key is not there yet, so the first reference stays in
                        // place.
                        continue;
                    }
                    foreach (IPin connectorPin in channelItem.Pins)
                    {
                        // Splitting "X1,A7" gives connector X1 and pin A7, the same parts the
                        // wiring regex takes from its connector and pin groups.
                        var pinNameParts = connectorPin.Name.Split(',');
                        if (pinNameParts.Length != 2)
                        {
                            Console.Error.WriteLine(string.Format("Unexpected pin name \"{0}\". Should contain exactly one comma.", connectorPin.Name));
                            continue;
                        }
                        string connectorName = pinNameParts[0];
                        string pinName = pinNameParts[1];
                        // The pin map for a unit is created only once a well-formed pin is found,
                        // so units without pins get no entry.
                        if (!connectorPins.TryGetValue(unitItem.Reference, out unitPins))
                        {
                            unitPins = new Dictionary<string, object>();
                            connectorPins.Add(unitItem.Reference, unitPins);
                        }
                        ExportItem connectorItem;
                        if (!unitItem.TryGetFirstChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeConnector, "Connector" + connectorName, out connectorItem))
                        {
                            connectorItem = unitItem.AddChild(XmlNames.ExchangeRelationNameToProvidedElements, XmlNames.ExchangeEntityTypeConnector, "Connector" + connectorName, null, true);
                            connectorItem.PropertyAction = () => ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, connectorName, true);
                        }
                        ExportItem connectorPinItem;
                        if (!connectorItem.TryGetFirstChild(XmlNames.ExchangeRelationNameToContainedPins, XmlNames.ExchangeEntityTypeConnectorPin, pinName, out connectorPinItem))
                        {
                            // The IPin itself is the entity reference, and the same object is
                            // stored in unitPins so slot pins built by the wiring closure point at
                            // it. Only the first channel to add a given connector pin registers
                            // it.
                            connectorPinItem = connectorItem.AddChild(XmlNames.ExchangeRelationNameToContainedPins, XmlNames.ExchangeEntityTypeConnectorPin, pinName, connectorPin, true);
                            connectorPinItem.PropertyAction = () => ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, pinName, true);
                            if (!unitPins.ContainsKey(connectorPin.Name))
                            {
                                unitPins.Add(connectorPin.Name, connectorPin);
                            }
                        }
                    }
                }
                else
                {
                    AddConnectors(childItem, unitItem);
                }
            }
        }

        /// <summary>
        /// Adds one Potential entity per pin role of the channel, under the referenced elements
        /// relation, each carrying the roles mapped from that pin role's name.
        /// </summary>
        private void AddPotentials(ITreeItem sourceItem, ExportItem item)
        {
            var channelItem = sourceItem as IChannel;
            if (channelItem == null)
            {
                throw new Exception("Connector pins exist only for channels");
            }
            // The channel's topologyData is read through MappingRuleHelper; a channel without it
            // stops the export, while a missing DsNumber or an empty pin list only skips
            // potentials.
            var itemTopoData = MappingRuleHelper.ValueFromObject(channelItem, "topologyData") as IConsistentNode;
            if (itemTopoData == null)
            {
                throw new Exception("No topology data on channel");
            }
            object dsNumberObj;
            if (!itemTopoData.TryGetConsistentValue(out dsNumberObj, "DsNumber"))
            {
                return;
            }
            string dsNumber = Convert.ToString(dsNumberObj, ApplicationDataExporter.UsedCulture);
            if (!channelItem.Pins.Any())
            {
                return;
            }
            // Maps pin role names to potential role lists. Only DS number 2621 maps Signal to two
            // roles, Signal and High reference.
            var nameMapping = new Dictionary<string, string[]>
            {
                { "Signal", dsNumber == "2621" ? new[] { "Signal", "High reference" } : new[] { "Signal" } },
                { "Reference", new[] { "Low reference" } },
                { "PosLoad", new[] { "Load signal" } },
                { "NegLoad", new[] { "Load reference" } },
                { "ReferenceHigh", new[] { "High reference" } },
                { "SignalInternal", new[] { "Signal internal" } },
                { "ReferenceInternal", new[] { "Low reference internal" } },
                { "PinA", new[] { "Signal" } },
                { "PinB", new[] { "Signal internal" } },
                { "PinC", new[] { "High reference" } },
                { "PinD", new[] { "Low reference" } },
                { "VBat", new[] { "High reference" } }
            };
            foreach (var potentialName in channelItem.PinRoles)
            {
                var potentialItem = item.AddChild(XmlNames.ExchangeRelationNameToReferencedElements, XmlNames.ExchangeEntityTypePotential, null, false);
                // The lookup runs at write time, so a pin role without an entry above throws
                // KeyNotFoundException while writing, not while building the tree.
                potentialItem.PropertyAction = () => ExportData.WriteProperty(XmlNames.ExchangePropertyPotentialRoles, nameMapping[potentialName], true);
            }
        }
    }
}
