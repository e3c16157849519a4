/*
 * Exports the model side of the configuration in one of three modes, each static entry point
 * running a new instance. Topology mode writes, for each Model tree root, an implementation
 * package with its Simulink model, the interface ports of its blocks and subsystems, and its task
 * configuration. It then writes build configuration and application process data, all sharing one
 * TaskConfigurationAnalizer. Trees are analyzed first, so blocks and subsystems without ports are
 * left out and trigger event ports are gathered along the way. Blocks and Configuration modes
 * write bare entities for items that were already exported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.ModelSupport;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    internal class ModelExport
    {
        /// <summary>
        /// Every step writes through this object, and all collected software links are added to it.
        /// </summary>
        protected readonly ExportData ExportData;
        /// <summary>
        /// Exactly one of the three flags is true, set from the mode passed to the constructor.
        /// </summary>
        protected readonly bool ModeTopology;
        protected readonly bool ModeConfiguration;
        protected readonly bool ModeBlocks;
        /// <summary>
        /// Filled as a side effect of AnalizeModelBlock. AddModel clears it for each model and
        /// passes it to TaskConfigurationExport.
        /// </summary>
        private readonly List<ITriggerEventPort> eventPorts = new List<ITriggerEventPort>();
        private ModelExport(ExportData exportData, ModelExportMode mode)
        {
            this.ExportData = exportData;
            ModeTopology = mode == ModelExportMode.Topology;
            ModeConfiguration = mode == ModelExportMode.Configuration;
            ModeBlocks = mode == ModelExportMode.Blocks;
        }

        /// <summary>
        /// Selects the branch DoExport takes; each value belongs to one static entry point.
        /// </summary>
        internal enum ModelExportMode
        {
            Topology,
            Blocks,
            Configuration
        }

        /// <summary>
        /// Created only in Topology mode. It stays null in the other modes, which never reach
        /// AddModel.
        /// </summary>
        private TaskConfigurationAnalizer taskConfigAnalizer;

        /// <summary>
        /// Export model port blocks and software application topology.
        /// </summary>
        /// <param name="exportData">Includes export manager and unique entity identifier and document reference manager</param>
        public static void ExportToplogy(ExportData exportData)
        {
            var modelExport = new ModelExport(exportData, ModelExportMode.Topology);

            modelExport.DoExport();
        }

        /// <summary>
        /// Export BuildConfigurationOptions part Application Data
        /// </summary>
        /// <param name="exportData">Includes export manager and unique entity identifier and document reference manager</param>
        public static void ExportConfiguration(ExportData exportData)
        {
            var modelExport = new ModelExport(exportData, ModelExportMode.Configuration);

            modelExport.DoExport();
        }

        /// <summary>
        /// Export only model port blocks, not topology port configuration
        /// </summary>
        /// <param name="exportData">Includes export manager and unique entity identifier and document reference manager</param>
        public static void ExportModelPortBlocks(ExportData exportData)
        {
            var modelExport = new ModelExport(exportData, ModelExportMode.Blocks);

            modelExport.DoExport();
        }

        /// <summary>
        /// Export data
        /// </summary>
        private void DoExport()
        {
            // If the system configuration has no model component, nothing is written in any mode.
            var model = ExportData.SystemConfiguration.GetComponent(ComponentType.Model); // ConfigurationDeskModel

            if (model == null)
            {
                return;
            }

            if (this.ModeTopology)
            {
                // One analyzer serves the whole topology run. AddModel adds each model to it, and
                // the two exports below read it, so they must run after the loop.
                taskConfigAnalizer = new TaskConfigurationAnalizer(this.ExportData);

                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToExecutableApplicationComponents);

                foreach (var treeRoot in model.TreeRoots)
                {
                    this.AddModel(treeRoot);
                }

                this.ExportData.EndRelation();

                // BuildConfigurationExport adds build configurations to the analyzer's application
                // processes before ApplicationProcessesExport receives the same analyzer.
                BuildConfigurationExport.Export(this.ExportData, taskConfigAnalizer);

                ApplicationProcessesExport.Export(this.ExportData, taskConfigAnalizer);
            }
            else if (this.ModeBlocks)
            {
                var componentBlocks = this.ExportData.SystemConfiguration.GetBlockCollection(model); // ConfigurationDeskModel
                
                // With no blocks the relation is never opened, so no empty relation is written.
                if (componentBlocks.Count == 0)
                {
                    return;
                }

                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameModelPortBlocks);

                foreach (IBlock block in componentBlocks)
                {
                    // Only blocks already exported are listed. The entity is ended straight away,
                    // so no properties are written here, and the StartEntity result is ignored.
                    if (this.ExportData.IsExported(block))
                    {
                        this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeModelPortBlock,
                                    block, ExportLevel.All);
                        this.ExportData.EndEntity();
                    }
                }

                this.ExportData.EndRelation();
            }
            else if (this.ModeConfiguration)
            {
                // This mode opens no relation of its own.
                foreach (var treeRoot in model.TreeRoots)
                {
                    this.AddModelConfiguration(treeRoot);
                }
            }
        }

        /// <summary>
        /// Export model including subsystems and model port blocks
        /// </summary>
        /// <param name="treeItem"></param>
        private void AddModel(ITreeItem treeItem)
        {
            var isUnresolvedBlocks = treeItem.Name.Equals(XmlNames.ConfigurationDeskModelUnresolvedBlocks);

            // UnResolvedBlocks is a 'root' within a model but must be ignored as an entity.
            if (isUnresolvedBlocks)
            {
                return;
            }

            // Tree roots that are not Model instances are skipped without output, like the
            // unresolved blocks root above.
            var model = treeItem as Model;
            if (model == null)
            {
                return;
            }

            // The numbering of events, timers, functions and tasks restarts for each model, so the
            // numbers are unique only within one implementation package. The trigger event ports
            // are collected anew for each model.
            SoftwareEventDef.ResetNumber();
            SystemTimerEventDef.ResetNumber();
            ComponentFunctionDef.ResetNumber();
            TaskDef.ResetNumber();
            this.eventPorts.Clear();

            // The returned index points into AnalizedConfigurations; that configuration's
            // implementation package identifies the entity written below.
            var configIndex = taskConfigAnalizer.AddModelConfiguration(model);
            var implementationPackage = taskConfigAnalizer.AnalizedConfigurations[configIndex].Model.ImplementationPackage;
            // The body, including the task configuration, runs only when StartEntity returns true.
            // EndEntity below runs either way, so every StartEntity has its matching EndEntity.
            if (this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeImplementationPackage,
                        implementationPackage, ExportLevel.All))
            {
                this.ExportData.WriteAttributedProperties(implementationPackage);

                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToSimulinkModel);

                if (this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeSimulinkModel,
                            implementationPackage.SimulinkModel, ExportLevel.All))
                {
                    this.ExportData.WriteAttributedProperties(implementationPackage.SimulinkModel);
                }
                this.ExportData.EndEntity(implementationPackage.SimulinkModel);

                this.ExportData.EndRelation();

                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToAttachedPorts);

                // Blocks directly under the model come first, then subsystems, all in one attached
                // ports relation; empty analysis results are not written.
                foreach (var existingBlock in treeItem.ExistingBlocks.OfType<IModelBlock>())
                {
                    // Analysis runs for every block, even one that turns out empty, so its trigger
                    // event ports still reach eventPorts.
                    var analizedBlock = AnalizeModelBlock(existingBlock);
                    if (!analizedBlock.IsEmpty())
                    {
                        this.AddModelPortBlock(analizedBlock);
                    }
                }

                // Every sub tree item is analyzed here, while AnalizeSubsystem recurses only into
                // Subsystem items.
                foreach (var subTreeItem in treeItem.SubTreeItems)
                {
                    var analizedSubsystem = AnalizeSubsystem(subTreeItem);
                    if (!analizedSubsystem.IsEmpty())
                    {
                        this.AddSubsystem(analizedSubsystem);
                    }
                }

                this.ExportData.EndRelation();

                // Runs after the ports are written, so the event ports collected by the analysis
                // above are complete for this model. The list holds this model's ports only.
                TaskConfigurationExport.Export(this.ExportData, eventPorts, taskConfigAnalizer, implementationPackage.Id);
            }
            this.ExportData.EndEntity(implementationPackage);
        }

        /// <summary>
        /// Holds a block and its interface, interface BIST and configuration ports; trigger event
        /// ports are not kept here.
        /// </summary>
        private class AnalizeBlockResult
        {
            private IModelBlock block;

            private List<IModelPort> ports = new List<IModelPort>();

            public AnalizeBlockResult(IModelBlock block)
            {
                this.block = block;
            }

            public IModelBlock Block
            {
                get
                {
                    return this.block;
                }
            }

            public IList<IModelPort> Ports
            {
                get
                {
                    return this.ports;
                }
            }

            /// <summary>
            /// A block with none of those ports is empty and is neither kept by the analysis nor
            /// written.
            /// </summary>
            public bool IsEmpty()
            {
                return this.ports.Count < 1;
            }
        }

        /// <summary>
        /// Outer ports are examined before inner ports, and AddModelPortBlock writes Ports in that
        /// order. For example, outer ports of type Interface and TriggerEvent plus one inner
        /// Configuration port give Ports = [Interface, Configuration] and add one entry to
        /// eventPorts. Ports of any other block type are dropped, as is a TriggerEvent port that is
        /// not an ITriggerEventPort.
        /// </summary>
        private AnalizeBlockResult AnalizeModelBlock(IModelBlock block)
        {
            var analizedBlock = new AnalizeBlockResult(block);

            foreach (var outerPort in block.OuterPorts.OfType<IModelPort>())
            {
                if (outerPort.BlockType == ModelBlockType.Interface
                    || outerPort.BlockType == ModelBlockType.InterfaceBist
                    || outerPort.BlockType == ModelBlockType.Configuration)
                {
                    analizedBlock.Ports.Add(outerPort);
                }
                else if (outerPort.BlockType == ModelBlockType.TriggerEvent && outerPort is ITriggerEventPort)
                {
                    this.eventPorts.Add((ITriggerEventPort)outerPort);
                }
            }

            // When InnerPorts is null, only the outer ports count.
            if (block.InnerPorts != null)
            {
                foreach (var innerPort in block.InnerPorts.OfType<IModelPort>())
                {
                    if (innerPort.BlockType == ModelBlockType.Interface
                        || innerPort.BlockType == ModelBlockType.InterfaceBist
                        || innerPort.BlockType == ModelBlockType.Configuration)
                    {
                        analizedBlock.Ports.Add(innerPort);
                    }
                    else if (innerPort.BlockType == ModelBlockType.TriggerEvent && innerPort is ITriggerEventPort)
                    {
                        this.eventPorts.Add((ITriggerEventPort)innerPort);
                    }
                }
            }
            return analizedBlock;
        }

        /// <summary>
        /// A subsystem with its non-empty analyzed blocks and child subsystems, built before
        /// anything is written.
        /// </summary>
        private class AnalizeSubsystemResult
        {
            private ITreeItem rootSubsystem;

            private List<AnalizeBlockResult> blocks = new List<AnalizeBlockResult>();

            private List<AnalizeSubsystemResult> subsystems = new List<AnalizeSubsystemResult>();

            public AnalizeSubsystemResult(ITreeItem root)
            {
                this.rootSubsystem = root;
            }

            public ITreeItem RootSubsystem
            {
                get
                {
                    return this.rootSubsystem;
                }
            }

            public IList<AnalizeBlockResult> AnalizedBlocks
            {
                get
                {
                    return this.blocks;
                }
            }

            public IList<AnalizeSubsystemResult> AnalizedSubsystems
            {
                get
                {
                    return this.subsystems;
                }
            }

            /// <summary>
            /// A subsystem is empty when every block and every child is empty. With no blocks and
            /// no children, All returns true, so a subsystem with nothing in it is empty. A
            /// subsystem whose only block is empty but whose child holds a block with two ports is
            /// not empty.
            /// </summary>
            public bool IsEmpty()
            {
                if (this.blocks.All(b => b.IsEmpty()))
                {
                    return this.subsystems.All(s => s.IsEmpty());
                }
                return false;
            }
        }

        /// <summary>
        /// Recurses depth-first and drops empty blocks and empty children as it goes, so a result
        /// is non-empty only if some descendant block kept a port.
        /// </summary>
        private AnalizeSubsystemResult AnalizeSubsystem(ITreeItem rootSystem)
        {
            var analizedSubsystem = new AnalizeSubsystemResult(rootSystem);

            foreach (var existingBlock in rootSystem.ExistingBlocks.OfType<IModelBlock>())
            {
                var analizedBlock = AnalizeModelBlock(existingBlock);
                if (!analizedBlock.IsEmpty())
                {
                    analizedSubsystem.AnalizedBlocks.Add(analizedBlock);
                }
            }

            foreach (var subsystem in rootSystem.SubTreeItems.OfType<Subsystem>())
            {
                var analizedSubsystemChild = AnalizeSubsystem(subsystem);
                if (!analizedSubsystemChild.IsEmpty())
                {
                    analizedSubsystem.AnalizedSubsystems.Add(analizedSubsystemChild);
                }
            }

            return analizedSubsystem;
        }


        /// <summary>
        /// Writes an interface group entity with its properties, then an attached ports relation
        /// holding its blocks followed by its child groups, recursively. The IsEmpty checks repeat
        /// the filtering already done by AnalizeSubsystem.
        /// </summary>
        private void AddSubsystem(AnalizeSubsystemResult item)
        {
            if (this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeModelInterfaceGroup,
                        item.RootSubsystem, ExportLevel.All))
            {
                MappingRuleHelper.AddPropertiesXPath(item.RootSubsystem,
                                                     XmlNames.MappingXPathModelInterfaceGroup, this.ExportData);

                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToAttachedPorts);

                foreach (var analizedBlock in item.AnalizedBlocks)
                {
                    if (!analizedBlock.IsEmpty())
                    {
                        this.AddModelPortBlock(analizedBlock);
                    }
                }

                foreach (var analizedSubsystem in item.AnalizedSubsystems)
                {
                    if (!analizedSubsystem.IsEmpty())
                    {
                        this.AddSubsystem(analizedSubsystem);
                    }
                }

                this.ExportData.EndRelation();
            }
            this.ExportData.EndEntity(item.RootSubsystem);
        }


        /// <summary>
        /// Writes the block entity with its properties, then its kept ports in the order they were
        /// collected.
        /// </summary>
        private void AddModelPortBlock(AnalizeBlockResult blockRes)
        {
            if (this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeModelPortBlock,
                        blockRes.Block, ExportLevel.All))
            {
                MappingRuleHelper.AddPropertiesXPath(blockRes.Block,
                                                     XmlNames.MappingXPathModelPortBlock, this.ExportData);

                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToAttachedPorts);

                foreach (var port in blockRes.Ports)
                {
                    this.AddPort(port);
                }

                this.ExportData.EndRelation();
            }
            this.ExportData.EndEntity(blockRes.Block);
        }

        private void AddPort(IModelPort port)
        {
            if (port.PortState == PortState.NewInOverlappingSlot
                || port.PortState == PortState.RemovedFromSystem)
            {
                // port data are exported within slot
                return;
            }
            
            // Configuration ports get their own entity type; every other port reaching this point
            // is written as a model port.
            var exchangeEntityType = XmlNames.ExchangeEntityTypeModelPort;

            if (port.BlockType == ModelBlockType.Configuration)  
            {
                exchangeEntityType = XmlNames.ExchangeEntityTypeConfigurationPort;
            }

            if (this.ExportData.StartEntity(exchangeEntityType, port, ExportLevel.All))
            {
                // write commom properties
                if (port.BlockType == ModelBlockType.Configuration)
                {
                    // For configuration ports the properties come from port.Properties, with the
                    // port passed alongside; other ports are read directly. string.Format inserts
                    // the enum name of BlockType at {0} of the XPath template, so
                    // ModelBlockType.InterfaceBist gives "InterfaceBist".
                    MappingRuleHelper.AddPropertiesXPath(port.Properties, port,
                                                         string.Format(XmlNames.MappingXPathModelPort, port.BlockType), this.ExportData);
                }
                else
                {
                    MappingRuleHelper.AddPropertiesXPath(port,
                                                         string.Format(XmlNames.MappingXPathModelPort, port.BlockType), this.ExportData);
                }

                // Links are added only in Topology mode; Configuration mode writes the same port
                // without them.
                if (ModeTopology)
                {
                    if (port.PortState != PortState.RemovedFromSystem && port.PortState != PortState.NewInOverlappingSlot)
                    {
                        // Export links
                        foreach(var link in port.Links)
                        {
                            this.ExportData.SoftwareLinks.Add(link);
                        }
                    }
                }
            }
            // Runs even when StartEntity returned false, matching every StartEntity.
            this.ExportData.EndEntity(port);
}

        /// <summary>
        /// Unlike AddModel, no root is skipped, the root gets no entity, and no analysis or event
        /// collection takes place.
        /// </summary>
        private void AddModelConfiguration(ITreeItem treeItem)
        {
            foreach (var existingBlock in treeItem.ExistingBlocks.OfType<IModelBlock>())
            {
                this.AddModelPortBlockConfiguration(existingBlock);
            }

            foreach (var subTreeItem in treeItem.SubTreeItems)
            {
                this.AddSubsystemConfiguration(subTreeItem);
            }
        }

        private void AddSubsystemConfiguration(ITreeItem rootSystem)
        {
            // A subsystem gets an entity only if it was already exported, but its blocks and child
            // subsystems are visited either way.
            if (this.ExportData.IsExported(rootSystem))
            {
                this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeModelInterfaceGroup,
                            rootSystem, ExportLevel.All);
                this.ExportData.EndEntity();
            }

            foreach (var existingBlock in rootSystem.ExistingBlocks.OfType<IModelBlock>())
            {
                this.AddModelPortBlockConfiguration(existingBlock);
            }

            foreach (var subsystem in rootSystem.SubTreeItems.OfType<Subsystem>())
            {
                this.AddSubsystemConfiguration(subsystem);
            }
        }


        private void AddModelPortBlockConfiguration(IModelBlock block)
        {
            // The block must be both exported and part of the configuration. Its entity is ended
            // before its ports are written. Only Interface and InterfaceBist ports are passed on,
            // and AddPort still drops removed and overlapping-slot ports.
            if (this.ExportData.IsExported(block)
                && this.ExportData.SystemConfiguration.IsPartOfConfiguration(block))
            {
                this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeModelPortBlock,
                            block, ExportLevel.All);
                this.ExportData.EndEntity();

                foreach (var outerPort in block.OuterPorts.OfType<IModelPort>()
                                          .Where(port => port.BlockType == ModelBlockType.Interface || port.BlockType == ModelBlockType.InterfaceBist))
                {
                    this.AddPort(outerPort);
                }

                if (block.InnerPorts != null)
                {
                    foreach (var innerPort in block.InnerPorts.OfType<IModelPort>()
                                              .Where(port => port.BlockType == ModelBlockType.Interface || port.BlockType == ModelBlockType.InterfaceBist))
                    {
                        this.AddPort(innerPort);
                    }
                }
            }
        }

        /// <summary>
        /// Can be called by other exporters to register an event for exporting
        ///     and to identify a port writing a ThreadRef relation
        /// </summary>
        /// <param name="port">The port representing an event</param>
        /// <param name="exportData">The export data where ThreadRef schould be written</param>
        public static void IdentifyPort(IPort port, ExportData exportData)
        {
            // A null for either argument throws an ArgumentNullException that names no parameter.
            if (port == null || exportData == null)
            {
                throw new ArgumentNullException();
            }

            // Ports in these states and trigger event ports write nothing and return normally.
            if (port.PortState == PortState.RemovedFromSystem || port.PortState == PortState.NewInOverlappingSlot)
            {
                return;
            }

            if (port is ITriggerEventPort)
            {
                return;
            }

            // At Reference level, a true result from StartEntity is treated as the port not having
            // been written by the block export, and the method throws. Otherwise EndEntity closes
            // the reference.
            if (exportData.StartEntity(XmlNames.ExchangeEntityTypeModelPort, port, ExportLevel.Reference))
            {
                // port must exist already (Exported within ModelPortBlock)
                throw new Exception(string.Format("ModelPort {0} not yet written or does not exist.", port.Name));
            }
            exportData.EndEntity();
        }


        /// <summary>
        /// Write properties of ModelConfigurationComponent
        /// </summary>
        public static void WriteMcdFileProperties(ExportData exportData)
        {
            // Both values start empty, and both properties are written in every case, even when
            // the model component is missing or is not a ModelConfigurationComponent.
            string mcdFilePath = String.Empty;
            string mcdFileRelPath = String.Empty; // optional

            ModelConfigurationComponent mcc = exportData.SystemConfiguration.GetComponent(ComponentType.Model) as ModelConfigurationComponent;
            if (mcc != null)
            {
                object o = null;
                Type t = mcc.GetType();
                // The field is read by name. A missing field or a null value leaves the empty
                // default; any other value is written via ToString.
                System.Reflection.FieldInfo fi = t.GetField("mcdFilePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (fi != null)
                {
                    o = fi.GetValue(mcc);
                    if (o != null)
                    {
                        mcdFilePath = o.ToString();
                    }
                }

                fi = t.GetField("mcdFileLocationRel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (fi != null)
                {
                    o = fi.GetValue(mcc);
                    if (o != null)
                    {
                        mcdFileRelPath = o.ToString();
                    }
                }
            }

            exportData.WriteProperty("ModelCommunicationDescriptionUrl", mcdFilePath, false);
            exportData.WriteProperty("ModelCommunicationDescriptionRelativeUrl", mcdFileRelPath, false);
        }

        /// <summary>
        /// Writes a diagnostic entity named after the runtime type, with every readable,
        /// non-indexed instance property, public or not, as a property value. It can descend into
        /// ModelConfig, ExistingBlocks and SubTreeItems by calling itself.
        /// </summary>
        public static void dbgWriteTreeItem(object treeItem, bool recursive, ExportData exportData)
        {
            Type t = treeItem.GetType();

            var properties = t.GetProperties(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            var ti = treeItem as ITreeItem;

            exportData.StartEntity(t.Name, null, ExportLevel.All);

            foreach (System.Reflection.PropertyInfo pi in properties)
            {
                // These five properties are skipped. The two tree collections are written by the
                // recursion below instead.
                switch (pi.Name)
                {
                    case "ExistingBlocks":
                    case "SubTreeItems":
                    case "CodeGenInfo":
                    case "Generator":
                    case "SpecificType":
                        continue;
                    default:
                        break;
                }
                // Indexed properties cannot be read with a null index array, so they are left out.
                var indexParameters = pi.GetIndexParameters();
                if (indexParameters != null && indexParameters.Length > 0)
                {
                    continue;
                }

                object o = null;
                // A throwing getter does not stop the dump; the message is written as the value.
                // Reflection wraps getter exceptions in TargetInvocationException, so the text is
                // that wrapper's message.
                try
                {
                    o = pi.GetValue(treeItem, null);
                }
                catch (Exception e)
                {
                    o = "Exception: " + e.Message;
                }

                exportData.WriteProperty(pi.Name, o, false);
            }

            // Only for a type named exactly "Model", the non-public ModelConfig property is dumped
            // as a nested entity, always recursively, whatever recursive says.
            switch (t.Name)
            {
                case "Model":
                    var model = treeItem as Model;
                    if (model != null)
                    {
                        var modelConfigProperty = t.GetProperty("ModelConfig", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (modelConfigProperty != null)
                        {
                            var modelConfig = modelConfigProperty.GetValue(treeItem, null);
                            if (modelConfig != null)
                            {
                                exportData.StartRelation("Property:ModelConfig");

                                dbgWriteTreeItem(modelConfig, true, exportData);

                                exportData.EndRelation();
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            // Children are written only when recursive is true and the object is an ITreeItem, and
            // each relation only when its collection is non-empty.
            if (recursive && ti != null)
            {
                if (ti.ExistingBlocks.Count > 0)
                {
                    exportData.StartRelation("ExistingBlocks");

                    foreach (var sub in ti.ExistingBlocks)
                    {
                        dbgWriteTreeItem(sub, recursive, exportData);
                    }

                    exportData.EndRelation();
                }

                if (ti.SubTreeItems.Count > 0)
                {
                    exportData.StartRelation("SubTreeItems");

                    foreach (var sub in ti.SubTreeItems)
                    {
                        dbgWriteTreeItem(sub, recursive, exportData);
                    }

                    exportData.EndRelation();
                }
            }

            exportData.EndEntity();
        }
    }
}
