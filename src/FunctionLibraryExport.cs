namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    using torneTec.Common.Foundation.FundamentalTypes;
    using torneTec.HostCoreServer;
    using torneTec.HostCoreServer.ExternalWiring;
    using torneTec.HostCoreServer.IOFunctionLibrary;
    using torneTec.HostCoreServer.IOFunctionLibrary.UserFunction;
    using torneTec.HostCoreServer.PluginIOFunctionLibrary;
    using torneTec.HostCoreServer.SystemConfiguration;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    internal class FunctionLibraryExport : BaseExport
    {
        public static class FbTypeNames
        {
            public const string AngularClockSetup = "Generated_AngularClockSetup";
            public const string CAN = "SmartHil_CANMultiMessage";
            public const string CurrentIn = "SmartHil_CurrentIn";
            public const string CurrentSinkWavetable = "SmartHil_CurrentSinkWavetableOut";
            public const string DigOutWavetable = "SmartHil_DigitalWavetableOut";
            public const string VoltageOutWavetable = "SmartHil_VoltageWavetableOut";
            public const string CrankCamCurrentSink = "TypeA_CrankCamCurrentSink";
            public const string CrankCamDigitalOut = "TypeA_CrankCamDigitalOut";
            public const string CrankCamVoltageOut = "TypeA_CrankCamVoltage";
            public const string DigitalIncrementalEncoderOut = "SmartHil_EncoderOut";
            public const string DigitalPulseCapture = "SmartHil_PulseIn";
            public const string EngineSimulationSetup = "TypeA_EngineMaster";
            public const string FlexRay = "TypeA_FlexRay";
            public const string InjectionIgnitionCurrentIn = "TypeA_InjectionIgnitionCurrentIn";
            public const string InjectionIgnitionVoltageIn = "TypeA_InjectionIgnitionVoltageIn";
            public const string MultiBitIn = "SmartHil_DigitalWordIn";
            public const string MultiBitOut = "SmartHil_WordBitOut";
            public const string KnockSignalOut = "TypeA_KnockSignalOut";
            public const string LambdaNccr = "TypeA_LambdaNCCR";
            public const string LambdaDcr = "TypeA_LambdaDCR";
            public const string LIN = "SmartHil_LINMultiMessage";
            public const string PowerSwitch = "SmartHil_PowerSwitch";
            public const string PwmIn = "SmartHil_PWM_PFM_In";
            public const string PwmOut = "SmartHil_PwmFrequencyOut";
            public const string ResistanceOut = "SmartHil_RatiometricResistorOut";
            public const string SentIn = "TypeA_SentIn";
            public const string SentOut = "TypeA_SentOut";
            public const string TimerEvent = "SmartHil_TimerEvent";
            public const string TriggeredCurrentIn = "SmartHil_TriggeredCurrentIn";
            public const string VoltageIn = "SmartHil_VoltageIn";
            public const string WavetableDigitalOut = "SmartHil_DigitalWavetableOut";
            public const string Gigalink = "Gigalink";
            public const string Wheelspeed = "SmartHil_WheelspeedOut";
            public const string PowerSupplyControl = "SmartHil_PowerSupplyControl";
        }

        #region fields
        private readonly Stack<ExportItem> itemStack = new Stack<ExportItem>();
        /// <summary>
        /// Block types treated as outputs even when their type reports no output direction.
        /// </summary>
        private static List<string> outFcnBlocks = new List<string>()
                    {
                        "SmartHil_WheelspeedOut"
                    };
        /// <summary>
        /// Output blocks that have no UserRangeChecking parameter, so the saturation property is
        /// skipped for them.
        /// </summary>
        private static List<string> outButNoSaturationFcnBlocks = new List<string>()
                    {
                        "SmartHil_WordBitOut",
                        FbTypeNames.PowerSwitch
                    };
        #endregion

        #region constructors
        private FunctionLibraryExport(ExportData exportData, BaseExport.ExportMode mode)
            : base(exportData, mode)
        {
            // Base constructor called
        }
        #endregion

        #region public
        public static void ExportTopology(ExportData exportData)
        {
            FunctionLibraryExport export = new FunctionLibraryExport(exportData, BaseExport.ExportMode.Topology);
            export.DoExport();
        }

        public static void ExportConfiguration(ExportData exportData)
        {
            FunctionLibraryExport export = new FunctionLibraryExport(exportData, BaseExport.ExportMode.Configuration);
            export.DoExport();
        }
        #endregion

        #region private static
        /// <summary>
        /// The groups are action, mode and an optional direction. For example, "DisableComCyclic"
        /// matches with the direction group empty.
        /// </summary>
        private static readonly Regex flexRayComMode = new Regex("(Disable|Enable)Com(Cyclic|Event)(RX|TX)?", RegexOptions.Compiled);

        /// <summary>
        /// Checks if the block is a custom function
        /// </summary>
        /// <param name="functionBlock">A function block from FLStruct</param>
        /// <returns>true, when a custom function is present false if not</returns>
        public static bool IsCustomFunction(FunctionBlock functionBlock)
        {
            return functionBlock.GetConfigParameter("GenerateUserCodeFile") != null;
        }

        /// <summary>
        /// Checks if the function is unresolved, If unresolved the RTP Server can not update and the block will removed on the next update of the application.
        /// Also, if the blocktype version and the versions in the *.ppc's are not the same this block is listed as unresolved
        /// </summary>
        /// <param name="functionBlock">The functionblock which is checked against being unresolved</param>
        /// <returns>returns true if the FB is unresolved and false if the FB already has a valid version</returns>
        public static bool IsUnresolved(FunctionBlock functionBlock)
        {
            string blockState = functionBlock.GetProperty("BlockState").ToString();
            // This throws if the block has no BlockState property.
            return blockState.ToLower() == "unresolved";
        }

        private static double CastString(string o) { return Convert.ToDouble(o, ApplicationDataExporter.UsedCulture); }
        private static double CastUInt(uint val) { return (double)val; }
        #endregion

        #region private
        /// <summary>
        /// Starting point for export of function library
        /// </summary>
        private void DoExport()
        {
            // Get function library component
            ISystemConfigurationComponent functionLibraryComponent = this.ExportData.SystemConfiguration.GetComponent(ComponentType.FunctionLibrary);
            if (functionLibraryComponent == null)
            {
                // A configuration without a function library produces no relation at all, not even
                // an empty one.
                return; // Nothing to do, if no function library exists.
            }

            // Get blocks of function library
            IBlockCollection functionBlocks = this.ExportData.SystemConfiguration.GetBlockCollection(functionLibraryComponent);
            if (functionBlocks.Count == 0)
            {
                // An empty library likewise writes nothing, so there is no empty relation in
                // topology mode.
                return; // Function library contains no function blocks
            }

            if (this.ModeTopology)
            {
                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameFunctionBlocks);
            }

            // Create empty item for root
            ExportItem root = new ExportItem();

            // Push root as parent item
            this.itemStack.Push(root);

            // Check for supported function bocks
            foreach (IBlock block in functionBlocks)
            {
                this.AddFunctionBlock(block);
            }

            // Pop from parent stack
            this.itemStack.Pop();

            // Export root item, to include all appended elements, that are not exported yet
            foreach (ExportItem child in root.Children(XmlNames.ExchangeRelationNameFunctionBlocks))
            {
                // Children are written only after the whole tree has been built, because items get
                // their Completed state and extra properties while later blocks are added.
                child.Write(this.ExportData);
            }

            if (this.ModeTopology)
            {
                this.ExportData.EndRelation();
            }
        }

        /// <summary>
        /// Checks, model external functions for export
        /// </summary>
        /// <param name="block">A model external function structure {ModelExternalFunction}</param>
        private void AddFunctionBlock(IBlock block)
        {
            // Every block is expected to belong to the configuration. The first block that does
            // not belongs stops the whole export.
            if (!this.ExportData.SystemConfiguration.IsPartOfConfiguration((ISubBlock)block))
            {
                throw new Exception("FunctionBlock is not part of the configuration");
            }

            FunctionBlock functionBlock = (FunctionBlock)block;
            IEnumerable<Pair<string, object>> functionBlockList;
            switch (functionBlock.FunctionBlockTypeName)
            {
                case FbTypeNames.EngineSimulationSetup:
                    // The AngularClockSetup entry has to come before the EngineMaster entry,
                    // because the master's request refers to the clock's reference from the
                    // previous loop pass.
                    functionBlockList = new[] {
                        // Create Angular Clock Setup with reference to TypeA_EngineMaster for Topology
                        new Pair<string, object>(FbTypeNames.AngularClockSetup, new object()),
                        // Use TypeA_EngineMaster Reference for Topology
                        new Pair<string, object>(functionBlock.FunctionBlockTypeName, block)
                        };
                    break;
                // Timer event blocks are skipped completely and produce no item.
                case FbTypeNames.TimerEvent: // Not yet needed/supported, return
                    return;
                default:
                    functionBlockList = new[] { // Handle as default use available data
                        new Pair<string, object>(functionBlock.FunctionBlockTypeName, block)
                        };
                    break;
            }

            object lastChildRef = null;

            foreach (Pair<string, object> entry in functionBlockList)
            {
                string functionBlockType = entry.First;
                object reference = entry.Second;
                // Reference of the generated angular clock setup
                object unknownSetupReference = new object();
                ExportItem item = this.itemStack.Peek().AddChild(
                    XmlNames.ExchangeRelationNameFunctionBlocks,
                    XmlNames.ExchangeEntityTypeIOFunctionBlock,
                    block.Name,
                    reference,
                    this.ModeConfiguration);

                // The reference of the previous pass is copied into a local variable so the
                // PropertyAction, which runs later, sees that value and not the one lastChildRef
                // is reassigned to.
                object refLastChildRef = lastChildRef;
                item.PropertyAction = () =>
                {
                    // Add "Custom name"
                    this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToTypes, true);
                    this.ExportData.StartEntity(
                        XmlNames.ExchangeEntityTypeFunctionBlockType,
                        null,
                        ExportLevel.All);

                    MappingRuleHelper.AddPropertiesXPath(
                        ((ISubBlock)block).ConfigData,
                        block,
                        string.Format(XmlNames.MappingXPathFunctionBlockType, functionBlockType),
                        this.ExportData);

                    // function blocks empty, as none are needed to export
                    this.ExportData.StartRelation(XmlNames.ExchangeRelationNameFunctionBlockTypes, true);
                    this.ExportData.EndRelation();

                    this.ExportData.EndEntity();
                    this.ExportData.EndRelation();

                    /* -------------------------- Topology-specific execution */
                    if (this.ModeTopology)
                    {
                        MappingRuleHelper.AddPropertiesXPath(
                            functionBlock.ConfigData,
                            functionBlock,
                            string.Format(XmlNames.MappingXPathFunctionBlock, functionBlockType),
                            this.ExportData);

                        // The artificial clock entity writes a provider under
                        // unknownSetupReference and ends it with the master's reference.
                        if (functionBlockType == FbTypeNames.AngularClockSetup)
                        {
                            // Set up artificial reference to TypeA_EngineMaster for Topology
                            this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToMasterApuProvider);
                            this.ExportData.StartEntity(
                                XmlNames.ExchangeEntityTypeMasterApuProvider,
                                unknownSetupReference,
                                ExportLevel.All);
                            this.ExportData.EndEntity(reference);
                            this.ExportData.EndRelation();
                        }

                        if (functionBlockType == FbTypeNames.EngineSimulationSetup)
                        {
                            this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToMasterApuRequests);
                            // Child for reference ...
                            this.ExportData.StartEntity(
                                XmlNames.ExchangeEntityTypeMasterApuRequest,
                                null,
                                ExportLevel.Identifying);

                            this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToAssignedMasterApuProvider);
                            // StartEntity returning true means the entity has to be written in
                            // full. Only an identifying reference to the existing provider is
                            // allowed here, so that case throws.
                            if (this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeMasterApuProvider, refLastChildRef, ExportLevel.Identifying))
                            {
                                throw new Exception("Error while creating reference to MasterApuProvider");
                            }

                            this.ExportData.EndEntity();
                            this.ExportData.EndRelation();

                            this.ExportData.EndEntity();
                            this.ExportData.EndRelation();
                        }
                    }
                    else if (this.ModeConfiguration)
                    {
                        // For topology complete export without ConfigData is not wished
                        if (functionBlockType == FbTypeNames.AngularClockSetup)
                        {
                            // In configuration mode only the artificial clock gets its full mapped
                            // properties. All other blocks export just their custom name.
                            MappingRuleHelper.AddPropertiesXPath(
                                functionBlock.ConfigData,
                                functionBlock,
                                string.Format(XmlNames.MappingXPathFunctionBlock, functionBlockType),
                                this.ExportData);
                        }
                        else
                        {
                            object value;
                            if (NavigateConsistentNodes.TryGetConsistentValue(functionBlock.ConfigData, out value, "ConfigParameters/CustomName"))
                            {
                                this.ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, value, true);
                            }
                        }
                    }

                    this.AddFunctionBlockExtensions(functionBlock);
                };

                // Push item as parent stack, to export model elements as children
                this.itemStack.Push(item);

                // Decide if signal conditioning shall be added to export
                bool bNeedsNoSignalConditioning = false;

                switch (functionBlock.FunctionBlockTypeName)
                {
                    case FbTypeNames.KnockSignalOut:
                    case FbTypeNames.CrankCamCurrentSink:
                    case FbTypeNames.CrankCamDigitalOut:
                    case FbTypeNames.CrankCamVoltageOut:
                    case FbTypeNames.InjectionIgnitionCurrentIn:
                    case FbTypeNames.InjectionIgnitionVoltageIn:
                        // These FB don't need any SC and will be generated while we generate the FB LogSig in AddFunctions()
                        bNeedsNoSignalConditioning = true;
                        break;
                }

                // EngineSimulationSetup counts as completed without calling AddSignalConditioning.
                // For the other types, the conditioning is always added first, and the flag only
                // decides whether its result counts.
                bool bAddedVirtSignalConditioning = (functionBlockType == FbTypeNames.EngineSimulationSetup) ||
                                                     (this.AddSignalConditioning(functionBlock, functionBlockType) &&
                                                      !bNeedsNoSignalConditioning);

                // Add FB LogSig and it's ports
                this.AddFunctions(functionBlock, functionBlockType);

                if (this.ModeTopology)
                {
                    // "Completed" depends on stack before pool, so set it here
                    item.Completed = bAddedVirtSignalConditioning;
                }

                // Pop item from parent stack, again
                this.itemStack.Pop();

                // save last added Fb ref-object for next round in case there is one
                // also set unknown ref-object
                lastChildRef = (functionBlockType == FbTypeNames.AngularClockSetup ? unknownSetupReference : reference);
            }
        }

        /// <summary>
        /// If a functionBlock has special ExtensionData it will generate the XML for the Normalizer
        /// </summary>
        /// <param name="functionBlock">A functionblock with special extension data like WavetableDatas</param>
        private void AddFunctionBlockExtensions(FunctionBlock functionBlock)
        {
            // For example for handling custom fb's
            bool isCustomFunction = IsCustomFunction(functionBlock);
            if (this.ModeTopology)
            {
                List<PortDirection> supportedPortDirections = functionBlock.Parent.GetProperty("SupportedSignalPortDirections") as List<PortDirection>;
                // The && binds before ||: a block listed in outFcnBlocks qualifies even when the
                // port directions are missing.
                bool isDesiredFcn = supportedPortDirections != null && supportedPortDirections.Contains(PortDirection.Out) || outFcnBlocks.Contains(functionBlock.FunctionBlockTypeName);
                /* Use config data */
                if (isDesiredFcn && !isCustomFunction)
                {
                    // no StoppedStatusOutput for custom functions
                    object outConfigData;
                    if (NavigateConsistentNodes.TryGetConsistentValue(functionBlock.ConfigData, out outConfigData, "ConfigParameters/TerminationOutputMode"))
                    {
                        this.ExportData.WriteProperty(
                        "StoppedStatusOutput",
                        Convert.ToString(outConfigData, ApplicationDataExporter.UsedCulture) == "Enabled" ? "Use configured stop values" : "Keep last run-time values",
                        false);
                    }

                    // no RangeChecking for custom functions
                    // some function blocks don't have something like UserRangeChecking within FB.ConfigData (since they don't have specific FB ConfigParameters)
                    if (!outButNoSaturationFcnBlocks.Contains(functionBlock.FunctionBlockTypeName))
                    {
                        object outRangeChecking;

                        if (NavigateConsistentNodes.TryGetConsistentValue(functionBlock.ConfigData, out outRangeChecking, "ConfigParameters/UserRangeChecking"))
                        {
                            this.ExportData.WriteProperty(
                            "IsSystemValuesSaturationEnabled",
                            Convert.ToString(outRangeChecking, ApplicationDataExporter.UsedCulture) == "Enabled" ? "User min/max value" : "System min/max value",
                            false);
                        }
                    }
                }

                // Fb specific ExtensionData might be found where LogSig Name and VariableName are different from each other
                // So we can't rely on that we get them all specified below within "functionBlock.SignalPorts".
                // For these cases ports should be taken from Fb's Extension
                //
                // Currently these are: CrankCam Src and Dst, Engine Master Src and Dst, Env Temp Setup, AirPressureSetup, HumiditySetup
                // e.g. CrankCamDigitalOut , see TypeA_CrankCamDigitalOut.cs: 'CrankCamDigitalOutPort.LogicalSignalName = "External wavetable"'
                switch (functionBlock.FunctionBlockTypeName)
                {
                    case FbTypeNames.CrankCamCurrentSink:
                    case FbTypeNames.CrankCamDigitalOut:
                    case FbTypeNames.CrankCamVoltageOut:
                        IList wavetableDatas = MappingRuleHelper.ValueFromObject(functionBlock.Extension, "WavetableDatas") as IList;
                        if (wavetableDatas != null)
                        {
                            bool isDigital = functionBlock.FunctionBlockTypeName == FbTypeNames.CrankCamDigitalOut;
                            this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToWavetables);
                            int counter = 0;
                            foreach (object wtData in wavetableDatas)
                            {
                                this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeWavetable, null, ExportLevel.All);
                                this.ExportData.WriteProperty("IsDigital", isDigital, false);
                                // According to airbag example, generated wavetable names are _0, _1, ... (IoApi requires a name.)
                                this.ExportData.WriteProperty("Name", "Wavetable_" + counter++, true);
                                this.ExportData.WriteProperty("ImportTime", DateTime.Now, false);

                                /* Read stored wavetable values from extension (same as in *.xdf for InjectionIgnitionCurrentIn) */
                                double[] values = null;
                                string str = MappingRuleHelper.ValueFromObject(wtData, "wavetableContent") as string;
                                if (str != null)
                                {
                                    string[] sa = str.Split(new[] { ',' });
                                    // Values are parsed with the exporter's culture. Any empty or
                                    // non-numeric entry, for example the trailing comma in "1,2,",
                                    // throws a FormatException.
                                    values = sa.Select(CastString).ToArray();
                                }

                                if (values != null)
                                {
                                    this.ExportData.WriteProperty("NumberOfValues", values.Length, false);
                                    this.ExportData.WriteProperty("Values", values, false);
                                }

                                this.ExportData.WriteProperty("Url", MappingRuleHelper.ValueFromObject(wtData, "WavetableFilename"), false);

                                this.ExportData.EndEntity();
                            }

                            this.ExportData.EndRelation();
                        }
                        break;
                    case FbTypeNames.CurrentSinkWavetable:
                    case FbTypeNames.DigOutWavetable:
                    case FbTypeNames.VoltageOutWavetable:
                        IList wavetables = MappingRuleHelper.ValueFromObject(functionBlock.Extension, "wavetables") as IList;
                        if (wavetables != null)
                        {
                            string digitalModeString = "false";
                            uint maximumSize = 0;
                            if (functionBlock.FunctionBlockTypeName == FbTypeNames.DigOutWavetable)
                            {
                                digitalModeString = "true"; // if it's a digital WT
                            }

                            if (wavetables.Count != 0)
                            {
                                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToWavetables);
                                int counter = 0;
                                foreach (object wt in wavetables)
                                {
                                    this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeWavetable, null, ExportLevel.All);
                                    this.ExportData.WriteProperty("IsDigital", digitalModeString, false); // WT mode
                                    this.ExportData.WriteProperty("Name", "Wavetable_" + counter++, true);
                                    this.ExportData.WriteProperty("ImportTime", DateTime.Now, false);

                                    double[] values = null;
                                    if (digitalModeString == "true")
                                    {   // casting uint to double for correct export otherwise export is empty!?
                                        // If "data" is not a uint[], ConvertAll receives null and
                                        // throws. Only the analog branch tolerates a missing
                                        // array.
                                        values = Array.ConvertAll(MappingRuleHelper.ValueFromObject(wt, "data") as uint[], CastUInt);
                                    }
                                    else
                                    {
                                        values = MappingRuleHelper.ValueFromObject(wt, "data") as double[];
                                    }

                                    if (values != null)
                                    {
                                        this.ExportData.WriteProperty("NumberOfValues", values.Length, false);
                                        // The block-level NumberOfValues written below is the
                                        // length of the longest wavetable.
                                        maximumSize = Math.Max(maximumSize, (uint)values.Length);
                                        this.ExportData.WriteProperty("Values", values, false);
                                    }

                                    this.ExportData.WriteProperty("Url", MappingRuleHelper.ValueFromObject(wt, "fileName"), false);

                                    this.ExportData.EndEntity();
                                }

                                this.ExportData.EndRelation();
                                this.ExportData.WriteProperty("NumberOfValues", maximumSize, false);
                            }
                        }

                        break;
                }

                if (isCustomFunction)
                {
                    // This throws when a custom function has no PluginSection node.
                    IConsistentNode node = functionBlock.ConfigRootNode.GetNode("PluginSection");
                    foreach (IConsistentElement element in node)
                    {
                        // Property names are the block type name and the element name joined by a
                        // colon. This cast throws if the PluginSection contains a sub-node instead
                        // of a value.
                        this.ExportData.WriteProperty(functionBlock.FunctionBlockTypeName + ":" + element.Name, ((IConsistentValue)element).Value, false, true);
                    }
                }
            }
            else
            {
                switch (functionBlock.FunctionBlockTypeName)
                {
                    case FbTypeNames.KnockSignalOut:
                    case FbTypeNames.CrankCamCurrentSink:
                    case FbTypeNames.CrankCamDigitalOut:
                    case FbTypeNames.CrankCamVoltageOut:
                    case FbTypeNames.InjectionIgnitionCurrentIn:
                    case FbTypeNames.InjectionIgnitionVoltageIn:
                        // Get the EngineSimulationSetup to find out the ports, when ports are Topology are referenced to it.
                        object outConfigData;
                        // In configuration mode these blocks only refer by name to their
                        // EngineMaster. An empty reference adds nothing.
                        if (NavigateConsistentNodes.TryGetConsistentValue(functionBlock.ConfigData, out outConfigData, "ConfigParameters/PluginSection/ReferencedEngineMaster"))
                        {
                            string str = Convert.ToString(outConfigData, ApplicationDataExporter.UsedCulture);
                            if (!string.IsNullOrEmpty(str))
                            {
                                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToEngineSetup, false);

                                this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeIOFunctionBlock, null, ExportLevel.Identifying);
                                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToTypes, true);
                                this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionBlockType, null, ExportLevel.All);
                                this.ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, "Engine Simulation Setup", true);
                                this.ExportData.StartRelation(XmlNames.ExchangeRelationNameFunctionBlockTypes, true);
                                this.ExportData.EndRelation();
                                this.ExportData.EndEntity();
                                this.ExportData.EndRelation();
                                this.ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, str, true);

                                // END
                                this.ExportData.EndEntity();
                                this.ExportData.EndRelation();
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Checks if a signal conditioning needs to be added
        /// </summary>
        /// <param name="functionBlock">FunctionBlock that may have a signal conditioning</param>
        /// <param name="functionBlockType">Type name of given function block</param>
        /// <returns>true, when signal conditioning was added, false if not</returns>
        private bool AddSignalConditioning(FunctionBlock functionBlock, string functionBlockType)
        {
            bool bSuccess = true;
            IEnumerable<Pair<string, Func<SignalPort, bool>>> createdSignalConditioning =
                this.CreateSignalConditioningFromBlock(functionBlock);

            foreach (Pair<string, Func<SignalPort, bool>> conditioning in createdSignalConditioning)
            {
                object reference;
                this.ExportData.ReferenceTryGetChild(
                    this.itemStack.Peek().Reference,
                    string.Format("SignalConditioning{0}", string.IsNullOrEmpty(conditioning.First) ? string.Empty : conditioning.First),
                    out reference);

                ExportItem item = this.itemStack.Peek().AddChild(
                    XmlNames.ExchangeRelationNameToProvidedElements,
                    XmlNames.ExchangeEntityTypeSignalConditioning,
                    reference,
                    false);

                item.PropertyAction = () =>
                {
                    if (conditioning.First != null)
                    {
                        this.ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, conditioning.First, true);
                    }

                    if (this.ModeTopology)
                    {
                        MappingRuleHelper.AddPropertiesXPath(
                            functionBlock.ConfigData,
                            functionBlock,
                            string.Format(XmlNames.MappingXPathSignalConditioning, functionBlockType, conditioning.First),
                            this.ExportData);

                        this.AddSignalConditioningExtensions(functionBlock);
                    }
                };

                // Push as parent item stack
                this.itemStack.Push(item);

                bool addedResProv = this.AddResourceProvider(functionBlock, conditioning.First, conditioning.Second);
                Dictionary<string, List<SignalPort>> logicalSignals = CreateLogicalSignals(functionBlock, conditioning.Second, conditioning.First);
                bool addedLogSig = this.AddLogicalSignals(functionBlock, logicalSignals, conditioning.First);
                // The conditioning counts as completed only when its resource provider and all of
                // its logical signals were added.
                item.Completed = addedResProv && addedLogSig;

                // Pop from parent item stack
                this.itemStack.Pop();
                bSuccess &= item.Completed;
            }

            return bSuccess;
        }

        /// <summary>
        /// Add extensions to signal conditionings, for example digital filters and normalizer
        /// </summary>
        /// <param name="functionBlock">Associated function block to use ConfigData of</param>
        private void AddSignalConditioningExtensions(FunctionBlock functionBlock)
        {
            // generate Channel Type-String of SC
            string sigCondType = functionBlock.GetConfigParameterValue("ChannelType").ToString();

            switch (functionBlock.FunctionBlockTypeName)
            {
                case FbTypeNames.DigitalIncrementalEncoderOut:
                case FbTypeNames.CrankCamDigitalOut:
                case FbTypeNames.MultiBitOut:
                case FbTypeNames.PwmOut:
                case FbTypeNames.SentOut:
                case FbTypeNames.WavetableDigitalOut:
                    {
                        var digitalOut = functionBlock.GetConfigParameterValue("PluginSection\\DigitalOutputMode");
                        var highSideReference = functionBlock.GetConfigParameterValue("PluginSection\\HighSideReference");

                        if (digitalOut is null)
                        {
                            break;
                        }

                        string digitalOutString = digitalOut.ToString();
                        string highSideReferenceString = "ExternalReference";

                        // Without a HighSideReference parameter the reference counts as external,
                        // which leads to "Shared" below.
                        if (!(highSideReference is null))
                        {
                            highSideReferenceString = highSideReference.ToString();
                        }

                        // The block types listed above map their output mode to low and high
                        // reference potentials. Comparisons ignore case. A missing
                        // DigitalOutputMode writes nothing.
                        if (string.Compare(digitalOutString, "Switch", true, CultureInfo.InvariantCulture) == 0)
                        {
                            this.ExportData.WriteProperty("LowReferencePotential", "Unused");
                            this.ExportData.WriteProperty("HighReferencePotential", "Individual");
                        }
                        else if (string.Compare(digitalOutString, "LowSideSwitch", true, CultureInfo.InvariantCulture) == 0)
                        {
                            this.ExportData.WriteProperty("LowReferencePotential", "Ground");
                            this.ExportData.WriteProperty("HighReferencePotential", "Unused");
                        }
                        else if (string.Compare(digitalOutString, "HighSideSwitch", true, CultureInfo.InvariantCulture) == 0)
                        {
                            this.ExportData.WriteProperty("LowReferencePotential", "Unused");
                            if (string.Compare(highSideReferenceString, "ExternalReference", true, CultureInfo.InvariantCulture) == 0)
                            {
                                this.ExportData.WriteProperty("HighReferencePotential", "Shared");
                            }
                            else
                            {
                                this.ExportData.WriteProperty("HighReferencePotential", "VBat");
                            }
                        }
                        else if (digitalOutString.Contains("PushPull") || digitalOutString.Contains("TriState"))
                        {
                            // A MultiOut channel gives both potentials an individual reference,
                            // whatever the high-side setting.
                            if (string.Compare(sigCondType, "MultiOut", true, CultureInfo.InvariantCulture) == 0)
                            {
                                this.ExportData.WriteProperty("LowReferencePotential", "Individual");
                                this.ExportData.WriteProperty("HighReferencePotential", "Individual");
                            }
                            else
                            {
                                this.ExportData.WriteProperty("LowReferencePotential", "Ground");
                                if (string.Compare(highSideReferenceString, "ExternalReference", true, CultureInfo.InvariantCulture) == 0)
                                {
                                    this.ExportData.WriteProperty("HighReferencePotential", "Shared");
                                }
                                else
                                {
                                    this.ExportData.WriteProperty("HighReferencePotential", "VBat");
                                }
                            }
                        }

                        break;
                    }

                case FbTypeNames.VoltageIn:
                case FbTypeNames.CurrentIn:
                    {   // check for digital filters
                        IList digitalFilters = MappingRuleHelper.ValueFromObject(functionBlock, "Extension.digitalFilter") as IList;
                        if (digitalFilters != null && digitalFilters.Count > 0)
                        {
                            this.ExportData.WriteProperty("IsDigitalFilterEnabled", "Enabled");
                            this.ExportData.StartRelation(XmlNames.ExchangeRelationNameToDigitalFilters);
                            foreach (object digFil in digitalFilters)
                            {
                                this.ExportData.StartEntity(XmlNames.ExchangeEntityTypeDigitalFilter, null, ExportLevel.All);
                                this.ExportData.WriteProperty("Name", MappingRuleHelper.ValueFromObject(digFil, "characteristics.name.value"));
                                this.ExportData.WriteProperty("FilePath", MappingRuleHelper.ValueFromObject(digFil, "fileName"));

                                string filterType = Convert.ToString(MappingRuleHelper.ValueFromObject(digFil, "characteristics.type.value"));

                                // The filter type may be stored as the number 1 or as its name.
                                // Any other type stops the export.
                                if (filterType == "1" || filterType == "Butterworth")
                                {
                                    this.ExportData.WriteProperty("FilterType", "Butterworth");
                                }
                                else
                                {
                                    throw new Exception("Unsupported/unknown digital filter type!");
                                }

                                this.ExportData.WriteProperty("Order", MappingRuleHelper.ValueFromObject(digFil, "characteristics.order.value"));
                                this.ExportData.WriteProperty("SampleFrequency", MappingRuleHelper.ValueFromObject(digFil, "characteristics.sampleRate.value"));
                                this.ExportData.WriteProperty("PassbandFrequency", MappingRuleHelper.ValueFromObject(digFil, "characteristics.passbandFrequency.value"));
                                this.ExportData.WriteProperty("PassbandAttenuation", MappingRuleHelper.ValueFromObject(digFil, "characteristics.passbandAttenuation.value"));
                                this.ExportData.WriteProperty("StopbandFrequency", MappingRuleHelper.ValueFromObject(digFil, "characteristics.stopbandFrequency.value"));
                                this.ExportData.WriteProperty("StopbandAttenuation", MappingRuleHelper.ValueFromObject(digFil, "characteristics.stopbandAttenuation.value"));
                                double[] coefficients = MappingRuleHelper.ValueFromObject(digFil, "data") as double[];
                                if (coefficients != null)
                                {
                                    this.ExportData.WriteProperty("Coefficients", coefficients);
                                }

                                this.ExportData.EndEntity();
                            }

                            this.ExportData.EndRelation(); // XmlNames.ExchangeRelationNameToDigitalFilters

                            object confDFType;
                            if (NavigateConsistentNodes.TryGetConsistentValue(functionBlock.ConfigData, out confDFType, "ConfigParameters/PluginSection/DigitalFilterType"))
                            {
                                this.ExportData.WriteProperty("AssignedDigitalFilter", confDFType);
                            }
                        }

                        break;
                    }

                case FbTypeNames.Gigalink:
                    {
                        // This throws if PortNumber is missing. The empty check only handles an
                        // empty value.
                        string gigalinkNumber = functionBlock.GetConfigParameterValue("PluginSection\\PortNumber").ToString();
                        if (string.IsNullOrEmpty(gigalinkNumber))
                        {
                            break;
                        }

                        this.ExportData.WriteProperty("GigalinkNumber", gigalinkNumber);
                        this.ExportData.WriteProperty("ChannelNumber", functionBlock.GetConfigParameterValue("PluginSection\\ChannelNumber").ToString());
                    }
                    break;

                case FbTypeNames.PowerSwitch:
                    {   // Channel Type possible values: PsAcOut, PsAcIn, PsDcOut, PsDcIn
                        // Only a PsAcIn channel needs current measurement.
                        if (sigCondType == "PsAcIn")
                        {
                            this.ExportData.WriteProperty("IsCurrentMeasurementRequired", "Enabled");
                        }

                        break;
                    }
            }

            switch (functionBlock.FunctionBlockTypeName)
            {
                case FbTypeNames.PwmIn:
                case FbTypeNames.CurrentIn:
                case FbTypeNames.TriggeredCurrentIn:
                case FbTypeNames.VoltageIn:
                case FbTypeNames.DigitalPulseCapture:
                case FbTypeNames.MultiBitIn:
                case FbTypeNames.InjectionIgnitionCurrentIn:
                case FbTypeNames.InjectionIgnitionVoltageIn:
                case FbTypeNames.SentIn:
                    {
                        bool externalLoad = false;
                        foreach (SignalPort port in functionBlock.OuterPorts)
                        {
                            object value;
                            if (NavigateConsistentNodes.TryGetConsistentValue(port.ConfigurationParameters, out value, "LoadConfiguration/LoadIsInternal"))
                            {
                                // A port whose load is not internal makes the load external.
                                // The loop stops at the first such port, so any one of them
                                // decides the result.
                                externalLoad = !Convert.ToBoolean(value);
                            }

                            if (externalLoad)
                            {
                                break;
                            }
                        }

                        this.ExportData.WriteProperty("LoadConnection", externalLoad ? "Use external load" : "Use internal load");
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds a resource provider
        /// </summary>
        /// <param name="functionBlock">FunctionBlock from FLStruct</param>
        /// <param name="signCondName">Name of the provided signal conditioning</param>
        /// <param name="filter">Filter to select specific signal ports</param>
        /// <returns>Always true</returns>
        private bool AddResourceProvider(FunctionBlock functionBlock, string signCondName, Func<SignalPort, bool> filter)
        {
            // Create the logical signals
            Dictionary<string, List<SignalPort>> logicalSignals = CreateLogicalSignals(functionBlock, filter, signCondName);

            // Filter for the to the port relevant IO-Channels
            Func<ChannelRequest, bool> requestFilter = logicalSignals.Any()
                ? this.CreateChannelRequestFilter(functionBlock, functionBlock.FunctionBlockTypeName, signCondName, logicalSignals, logicalSignals.First().Key)
                : new Func<ChannelRequest, bool>((cr) => true);

            // Add assigned hardware resources to parent stack element
            IList<ITreeItem> mappedChannels = new List<ITreeItem>();
            foreach (ChannelRequest request in this.ExportData.SystemConfiguration.HwResourceManagement.Requirements.GetHwRequirements(functionBlock))
            {
                ITreeItem channel = this.ExportData.SystemConfiguration.HwResourceManagement.GetMappedChannel(request);
                if ((channel != null) && (channel.State != ItemState.NotProvided) && requestFilter(request))
                {
                    mappedChannels.Add(channel);
                }
            }

            // In configuration mode no resource provider is added. Hardware reaches the export
            // there through the channel requests instead.
            if (mappedChannels.Any() && !this.ModeConfiguration)
            {
                // Check for reference. When for a specific resource, no reference could be found, it does not exist in XIL API Topology data (maybe adding a block in an Update Step).
                HashSet<object> references = new HashSet<object>();
                foreach (ITreeItem channel in mappedChannels)
                {
                    object reference;
                    if (!this.ExportData.ReferenceParent.TryGetValue(channel, out reference))
                    {
                        throw new Exception("No hardware channelset was found that could be referenced!");
                    }

                    // HardwareChannel is added to references
                    references.Add(reference);
                }

                // Only first one is added ATM as this corresponds to the first occurence of a hardware channelset with the respective channel within the GUI
                // Topology checks for existence of given channelset anyway - so if this is the case, it will maximally be added once
                this.itemStack.Peek().AddChild(
                    XmlNames.ExchangeRelationNameToAssignedResourceProvider,
                    XmlNames.ExchangeEntityTypeIOChannelSet,
                    references.First(),
                    true);
            }

            return true;
        }

        /// <summary>
        /// Adds logical signals made of function block signal ports
        /// </summary>
        /// <param name="functionBlock">FunctionBlock from FLStruct</param>
        /// <param name="logicalSignals">The logical signals which should be added.</param>
        /// <param name="signCondName">Name of the provided signal conditioning</param>
        /// <returns>true if all logical signals were added, false otherwise</returns>
        private bool AddLogicalSignals(FunctionBlock functionBlock, Dictionary<string, List<SignalPort>> logicalSignals, string signCondName)
        {
            bool bSuccess = true;

            foreach (KeyValuePair<string, List<SignalPort>> entry in logicalSignals)
            {
                object reference;
                this.ExportData.ReferenceTryGetChild(this.itemStack.Peek().Reference, entry.Key, out reference);

                if (entry.Value.Any())
                {
                    // Local link unused signal ports to exported item
                    if (entry.Value.All(p => p.PortState == PortState.NotProvided))
                    {
                        // Do not create logical signal item for ports that are not provided
                        if (this.ModeTopology)
                        {
                            foreach (SignalPort port in entry.Value)
                            {
                                this.ExportData.ReferenceParent[port] = reference;

                                foreach (ILink link in port.Links)
                                {
                                    this.ExportData.LogicalElectricalLinks.Add(link);
                                }
                            }
                        }

                        continue;
                    }
                }

                // Create item for logical signal, that is exported when "Complete" or identifying
                ExportItem item = this.itemStack.Peek().AddChild(
                    XmlNames.ExchangeRelationNameToProvidedElements,
                    XmlNames.ExchangeEntityTypeLogicalSignal,
                    reference,
                    false);

                item.PropertyAction = () =>
                {
                    // I. Mapping properties for sport ports
                    MappingRuleHelper.AddPropertiesXPath(
                        functionBlock.ConfigData,
                        entry,
                        string.Format(XmlNames.MappingXPathLogicalSignal, functionBlock.FunctionBlockTypeName),
                        this.ExportData);

                    // II. Test, if all ports are represented by just one LogicalSignal
                    // If this is not the case, the LogicalSignals have to be named according to their LogicalSignalName
                    if (logicalSignals.Count > 1)
                    {
                        this.ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, entry.Key, true);
                    }
                };

                // Push to parent stack
                this.itemStack.Push(item);

                // Convert signal ports as there logical signals
                foreach (SignalPort port in entry.Value)
                {
                    this.AddSignalPort(functionBlock, port);
                }

                bool addedIoChannelRequest = this.AddIoChannelRequest(
                    functionBlock,
                    this.CreateChannelRequestFilter(functionBlock, functionBlock.FunctionBlockTypeName, signCondName, logicalSignals, entry.Key));

                item.Completed = addedIoChannelRequest;

                // Pop from parent stack
                this.itemStack.Pop();

                bSuccess &= addedIoChannelRequest;
            }

            return bSuccess;
        }

        /// <summary>
        /// Creates the Logical Signals for SignalConditionings
        /// </summary>
        /// <param name="functionBlock">A function block with PPC</param>
        /// <param name="filter">The current signal conditioning filter from SC from the functionBlock</param>
        /// <param name="signalConditioningName">The signal conditioning name for the filter</param>
        /// <returns>Logical Signals Dictionary with Logical Signal names as keys and a List of signal ports as value</returns>
        private static Dictionary<string, List<SignalPort>> CreateLogicalSignals(
            FunctionBlock functionBlock,
            Func<SignalPort, bool> filter,
            string signalConditioningName)
        {
            Dictionary<string, List<SignalPort>> logicalSignals = new Dictionary<string, List<SignalPort>>();

            // add finer deduction of fb and logsigs
            if (functionBlock.FunctionBlockTypeName == FbTypeNames.EngineSimulationSetup)
            {
                // This artificial logical signal has no ports. The empty list skips the "all ports
                // not provided" check in AddLogicalSignals, so an item is always created for it.
                logicalSignals.Add("Angular Clock Setup", new List<SignalPort>());
            }

            // LambdaDCR
            if (functionBlock.FunctionBlockTypeName == FbTypeNames.LambdaDcr && signalConditioningName.Equals("Lambda DCR Resistor"))
            {
                logicalSignals.Add("Lambda DCR Resistor", new List<SignalPort>());
            }

            // PowerSupplyControl
            if (functionBlock.FunctionBlockTypeName == FbTypeNames.PowerSupplyControl && signalConditioningName.Equals("Power Supply Control"))
            {
                logicalSignals.Add("Power Supply Control", new List<SignalPort>());
            }

            // Add each signal port as "Logical Signal"
            foreach (SignalPort signalPort in functionBlock.OuterPorts)
            {
                if (!filter(signalPort))
                {
                    continue;
                }

                string name = CreateLogicalSignalNameFromPort(signalPort);
                List<SignalPort> value;
                if (logicalSignals.TryGetValue(name, out value))
                {   // This signal port goes on the already existing *new* logical signal
                    value.Add(signalPort);
                }
                else
                {   // This signal port needs a new *new* logical signal
                    // Ports with the same derived name are collected into one logical signal, in
                    // the order they appear in OuterPorts.
                    value = new List<SignalPort>(new[] { signalPort });
                    logicalSignals[name] = value;
                }
            }

            // Beside the artificial LogicalSignals there should be a exactly one LogicalSignal for each given PPC-File.
            return logicalSignals;
        }

        /// <summary>
        /// Creates the ChannelRequest Filter for the given LoadedFunction
        /// </summary>
        /// <param name="functionBlock">A function block with PPC</param>
        /// <param name="functionBlockTypeName">The type name of the FB</param>
        /// <param name="signalConditioningName">The name of the current signal conditioning</param>
        /// <param name="logicalSignals"> * new * Logical Signals with Lookup Name and List of Ports for the Signal conditioning</param>
        /// <param name="logicalSignalName">The name of the current Logical Signal inside the SignalConditioning</param>
        /// <returns>Filter for via C# LINQ filter to get the right IO-Channels from the function block</returns>
        private Func<ChannelRequest, bool> CreateChannelRequestFilter(
                                FunctionBlock functionBlock,
                                string functionBlockTypeName,
                                string signalConditioningName,
                                Dictionary<string, List<SignalPort>> logicalSignals,
                                string logicalSignalName)
        {
            return request =>
            {
                // The requirement count is read again each time the filter is evaluated, so it
                // reflects the current hardware requirements rather than the count when the filter
                // was created.
                int numHardwareRequirements = this.ExportData.SystemConfiguration.HwResourceManagement.Requirements.GetHwRequirements(functionBlock).Count;

                // handle FlexRay cases
                if (functionBlockTypeName == FbTypeNames.FlexRay)
                {
                    // need to have ChA and ChB in the right order, like when reading an XDF. Also make sure every ChannelRequest is taken just once.
                    // Let's add "FR" in front of "CTR1" as a (temporary) solution for that problem
                    Regex flexRayChannel = new Regex("^FR CTR([0-9]+) Ch([AB]+)$");
                    // The logical signal name is rewritten into a request-id pattern. For example
                    // "FR CTR1 ChA" becomes "^.+/FlexRay_CTR1_A$", so only the request of
                    // controller 1, channel A matches. A name that does not match the first regex
                    // is used unchanged as the pattern.
                    string expectedChannelRequestPattern = flexRayChannel.Replace(logicalSignalName, @"^.+/FlexRay_CTR$1_$2$"); // a bit tricky but handy here
                    Regex expectedChannelRequest = new Regex(expectedChannelRequestPattern);
                    return expectedChannelRequest.IsMatch(request.Id);
                }

                if (functionBlockTypeName == FbTypeNames.LambdaDcr)
                {
                    // LambdaDcr note: As the Lambda DCR has an FBL v3.x FB , it's XML has the option of having multiple "signalConditioning"
                    // but the actual implementation does not! So we just have one "signalConditioning" (Lambda DCR Resistor).
                    // This means we can't really take the logical signalname proper order!

                    string nameCurrent = "Component";
                    string nameCurrentSource = "Current";

                    var fbVersion = ((FunctionBlockType)functionBlock.Parent).Version;
                    if (fbVersion == "1.0.0.1")
                    {
                        nameCurrentSource = "Component";
                        nameCurrent = "Current";
                    }

                    if (logicalSignalName == "Lambda DCR Load" && request.Name.Contains(nameCurrent))
                    {
                        return true;
                    }

                    if (logicalSignalName == "Lambda DCR Resistor" && request.Name.Contains("Resistor"))
                    {
                        return true;
                    }

                    if (logicalSignalName == "Lambda DCR Current Source" && request.Name.Contains(nameCurrentSource))
                    {
                        return true;
                    }

                    return false;
                }

                if (functionBlockTypeName == FbTypeNames.LambdaNccr)
                {
                    switch (logicalSignalName)
                    {
                        case "Lambda Component":
                            return request.Name.Contains("Component");
                        case "Lambda Pump":
                            return request.Name.Contains("Pump");
                        case "Lambda Nernst":
                            return request.Name.Contains("Nernst");
                        case "Lambda Resistor":
                            return request.Name.Contains("Resistor");
                    }

                    return false;
                }

                if (functionBlockTypeName == FbTypeNames.MultiBitIn || functionBlockTypeName == FbTypeNames.MultiBitOut)
                {
                    return request.Name.Contains(logicalSignalName);
                }

                // numHardwareRequirements != 1 would be like Multi Out with two resources
                // taking them all would be an error
                // but some function blocks take two resources in a conditioning (eg. PowerSwitch)
                // in that case take those with the your CriticalChannelId
                // this is at least pretty stable for differential inputs
                return numHardwareRequirements == 1 || logicalSignals.Count == 1 || request.Id.Contains(logicalSignalName);
            };
        }

        /// <summary>
        /// Creates the signal conditionings of a function block, including those of non-unresolved custom functions
        /// </summary>
        /// <param name="functionBlock">the function block</param>
        /// <returns>Signal conditionings with their signal port filters</returns>
        private IEnumerable<Pair<string, Func<SignalPort, bool>>> CreateSignalConditioningFromBlock(
            FunctionBlock functionBlock)
        {
            string functionBlockTypeName = functionBlock.Parent.Id.typeName;
            bool isCustomFunction = IsCustomFunction(functionBlock);

            if (isCustomFunction)
            {
                // Since the signalconditioning names are not standarized we construct them by their type name and their hardware required resources
                List<Pair<string, Func<SignalPort, bool>>> signalConditionings = new List<Pair<string, Func<SignalPort, bool>>>();
                // An unresolved custom function produces no conditionings at all, so its ports and
                // channels are not exported.
                if (!IsUnresolved(functionBlock))
                {
                    /* SignalConditioning naming */
                    ICollection<IPluginSignalPort> signalPorts = functionBlock.SignalPorts;
                    if (signalPorts.Any())
                    {
                        DefaultTypePlugin plugin = (DefaultTypePlugin)functionBlock.Parent.Plugin;
                        var fileReader = (CustomFunctionType)MappingRuleHelper.ValueFromObject(plugin, "fileReader");
                        Dictionary<string, List<SignalPort>> portsByResourceType = new Dictionary<string, List<SignalPort>>();

                        foreach (T_SignalPort signalPort in fileReader.CustomFunctionBlock.ElectricalInterface.SignalPorts) // iterates SignalPorts
                        {
                            var ids = signalPort.ResourceSignal.Select(res => res.ResourceId.ToString());
                            foreach (var id in ids)
                            {
                                var res = fileReader.CustomFunctionBlock.ElectricalInterface.HwRequirements.Resource.FirstOrDefault(r => r.Id == id);
                                if (res != null)
                                {
                                    var type = res.ResourceType.ToString();
                                    if (!portsByResourceType.ContainsKey(type))
                                    {
                                        portsByResourceType.Add(type, new List<SignalPort>());
                                    }

                                    var list = portsByResourceType[type];
                                    // First() throws if the description file lists a port name
                                    // that the block does not have.
                                    list.Add((SignalPort)signalPorts.First(sp => sp.Name == signalPort.Name));
                                }
                            }
                        }

                        var types = fileReader.CustomFunctionBlock.ElectricalInterface.HwRequirements.Resource.Select(resource => resource.ResourceType.ToString()).Distinct().ToList();
                        int i = 1;
                        foreach (string type in types)
                        {
                            Func<SignalPort, bool> portFilter = IsSignalPortInSignalConditioning(portsByResourceType, type);
                            // Conditionings are numbered from 1 in the order of the distinct
                            // resource types, for example "TypeName_1" and "TypeName_2".
                            signalConditionings.Add(new Pair<string, Func<SignalPort, bool>>(functionBlockTypeName + "_" + i, portFilter));
                            i++;
                        }
                    }
                }

                return signalConditionings;
            }

            // Here begins the default case for non custom functions
            switch (functionBlockTypeName)
            {
                case FbTypeNames.LambdaDcr:
                    return new[] {
                        new Pair<string, Func<SignalPort, bool>>("Lambda DCR Load", port => port.Name.Equals("HSDAC_Ref")),
                        new Pair<string, Func<SignalPort, bool>>("Lambda DCR Current Source", port => port.Name.Equals("CMP_Sig")),
                        new Pair<string, Func<SignalPort, bool>>("Lambda DCR Resistor", port => false)
                    };

                case FbTypeNames.LambdaNccr:
                    return new[] {
                        new Pair<string, Func<SignalPort, bool>>("Lambda Component", port => port.Name.Equals("CMP_Sig")),
                        new Pair<string, Func<SignalPort, bool>>("Lambda Pump", port => port.Name.Equals("HSADC_Sig")),
                        new Pair<string, Func<SignalPort, bool>>("Lambda Nernst", port => port.Name.Equals("HSDAC_Ref")),
                        new Pair<string, Func<SignalPort, bool>>("Lambda Resistor", port => port.Name.Equals("RSIM_Sig"))
                    };

                case FbTypeNames.FlexRay:
                    {
                        List<Pair<string, Func<SignalPort, bool>>> signalConditioningsPerChannel = new List<Pair<string, Func<SignalPort, bool>>>();
                        HashSet<string> checkForDuplicatesSet = new HashSet<string>();
                        foreach (SignalPort port in functionBlock.OuterPorts)
                        {
                            Regex regexFullCtrChannel = new Regex(@"^.+CTR([0-9]+)$");
                            // Example: the port "xyzA_CTR2" gives the conditioning "FR CTR2" and
                            // the suffix "CTR2". The hash set keeps only one conditioning per
                            // controller, so the A and B ports of a controller share it.
                            string portSignalConditioning = regexFullCtrChannel.Replace(port.Name, @"FR CTR$1"); // differs Global from controller #1 and #2
                            string portSubstring = regexFullCtrChannel.Replace(port.Name, @"CTR$1");
                            if (!checkForDuplicatesSet.Contains(portSignalConditioning)) // one could also split it in 2 different sc: Channel A and Channel B
                            {
                                checkForDuplicatesSet.Add(portSignalConditioning);
                                signalConditioningsPerChannel.Add(new Pair<string, Func<SignalPort, bool>>(portSignalConditioning, portRequired => portRequired.Name.EndsWith(portSubstring)));
                            }
                        }

                        // currently not very nice: FlexRay FB have multiple signal conditionings like
                        // Communication Interface CTR 1 -> assigned to 2 physical channels within the FB
                        // Communication Interface CTR 2 -> assigned to 2 physical channels within the FB
                        return signalConditioningsPerChannel;
                    }

                case FbTypeNames.PowerSupplyControl:
                    return new[] {
                       new Pair<string, Func<SignalPort, bool>>("Power Supply Control", signalPort => true)
                    };
                default:
                    // A null name gives one conditioning without its own name, containing all
                    // ports. The reference key is then "SignalConditioning".
                    return new[] {
                        new Pair<string, Func<SignalPort, bool>>(null, signalPort => true)
                    };
            }
        }

        /// <summary>
        /// Defines a filter of the signals conditioning.
        /// </summary>
        /// <param name="dict">Replacement dictionary for similar channels with multiple selected options. </param>
        /// <param name="channelType">FB Channel type. </param>
        /// <returns>The signal condition. </returns>
        private static Func<SignalPort, bool> IsSignalPortInSignalConditioning(Dictionary<string, List<SignalPort>> dict, string channelType)
        {
            return (signalPort) =>
            {
                // The dictionary lookup throws for a resource type with no ports gathered, that
                // is, a type that no port references.
                return dict[channelType].Contains(signalPort);
            };
        }

        /// <summary>
        /// Tries to create a name for a logical signal, which has been linked with a specific port
        /// </summary>
        /// <param name="signalPort">Signal port that is sharing Logical signal with others</param>
        /// <returns>Name of LogicalSignal (and Signal)</returns>
        private static string CreateLogicalSignalNameFromPort(IPluginBasePort signalPort)
        {
            string portName = signalPort.Name;
            string typeName = signalPort.FunctionBlock.Parent.Id.typeName;
            List<Pair<string, string>> fallbackReplacements = new List<Pair<string, string>>();

            switch (typeName)
            {
                case FbTypeNames.MultiBitIn: // Waitng for updated API
                    fallbackReplacements.Add(new Pair<string, string>(".*Bit([0-9]+)_.+", "Bit $1"));
                    fallbackReplacements.Add(new Pair<string, string>(@"^(GND|Common_GndDigIn|Common_GndAcDigIn)$", "Bit 1"));
                    break;
                case FbTypeNames.MultiBitOut: // Waitng for updated API
                    fallbackReplacements.Add(new Pair<string, string>(@"^DigitalWordOut_Bit([0-9]+)_.+$", "Bit $1"));
                    fallbackReplacements.Add(new Pair<string, string>("^(GND|ExternalRef)$", "Bit 1"));
                    break;
                case FbTypeNames.DigitalIncrementalEncoderOut: // Waitng for updated API
                    fallbackReplacements.Add(new Pair<string, string>("^([a-zA-Z0-9]+)_.+", @"$1"));
                    break;
                case FbTypeNames.FlexRay:
                    // Example: "TXENA_CTR1" gives "FR CTR1 ChA". The last capital letter before
                    // "_CTR" is taken as the channel letter.
                    fallbackReplacements.Add(new Pair<string, string>(@"^[A-Z]+([A-Z])_CTR([0-9]+)$", "FR CTR$2 Ch$1"));
                    break;

                case FbTypeNames.LambdaDcr:
                    fallbackReplacements.Add(new Pair<string, string>(@"^HSDAC_Ref$", @"Lambda DCR Current Source"));
                    fallbackReplacements.Add(new Pair<string, string>(@"^CMP_Sig$", @"Lambda DCR Load"));
                    break;

                case FbTypeNames.LambdaNccr:
                    fallbackReplacements.Add(new Pair<string, string>(@"^RSIM_Sig$", @"Lambda Resistor"));
                    fallbackReplacements.Add(new Pair<string, string>(@"^HSDAC_Ref$", @"Lambda Nernst"));
                    fallbackReplacements.Add(new Pair<string, string>(@"^HSADC_Sig$", @"Lambda Pump"));
                    fallbackReplacements.Add(new Pair<string, string>(@"^CMP_Sig$", @"Lambda Component"));
                    break;

                default:
                    // The default pattern matches any non-empty name, so every port of such a
                    // block falls into one logical signal named after the block type. An empty
                    // port name matches no pattern and makes the method throw.
                    fallbackReplacements.Add(new Pair<string, string>(".+", typeName));
                    break;
            }

            foreach (Pair<string, string> replacement in fallbackReplacements)
            {
                Regex regex = new Regex(replacement.First);
                if (regex.IsMatch(portName))
                {
                    return regex.Replace(portName, replacement.Second);
                }
            }
            // This is reached only when none of the type-specific patterns match, for example a
            // MultiBit port outside the Bit/GND naming.
            throw new Exception("Failed to generate logical signal name from signal port");
        }

        private static string CreatePortNameFromPort(SignalPort signalPort)
        {
            PropertyInfo prop = signalPort.GetType().GetProperty("TranslatedName", BindingFlags.NonPublic | BindingFlags.Instance);
            // TranslatedName is read through a non-public getter. If the property does not exist,
            // prop is null and this throws.
            string translatedName = prop.GetGetMethod(true).Invoke(signalPort, new object[] { }) as string;

            if (translatedName == null)
            {
                return signalPort.DisplayName;
            }

            // Function blocks with no defined configuration properties (per PPC)...
            switch (signalPort.FunctionBlock.Parent.Id.typeName)
            {
                case FbTypeNames.DigitalIncrementalEncoderOut:
                case FbTypeNames.CrankCamDigitalOut:
                case FbTypeNames.MultiBitOut:
                case FbTypeNames.PwmOut:
                case FbTypeNames.SentOut:
                case FbTypeNames.WavetableDigitalOut:
                    if (signalPort.PortType == SignalPortType.Signal)
                    {
                        return "Signal";
                    }

                    break;
                case FbTypeNames.MultiBitIn:
                    if (signalPort.PortType == SignalPortType.Signal)
                    {
                        return "Signal";
                    }

                    // The order matters: "Load Reference" has to be tested before the general
                    // "Reference" suffix.
                    if (translatedName.EndsWith("Load Reference"))
                    {
                        return "Load Reference";
                    }

                    if (translatedName == "Gnd" || translatedName.EndsWith("Reference"))
                    {
                        return "Reference";
                    }

                    if (translatedName.EndsWith("Load Signal"))
                    {
                        return "Load Signal";
                    }

                    return translatedName;
                case FbTypeNames.CrankCamCurrentSink:
                case FbTypeNames.CrankCamVoltageOut:
                case FbTypeNames.KnockSignalOut:
                    if (signalPort.PortType == SignalPortType.Signal)
                    {
                        return "Signal";
                    }

                    return "Reference";
                case FbTypeNames.FlexRay:
                    // The first eight characters of the translated name are dropped. A translated
                    // name shorter than eight characters throws here.
                    return translatedName.Substring(8);
                case FbTypeNames.CAN:
                case FbTypeNames.LIN:
                case FbTypeNames.ResistanceOut:
                case FbTypeNames.PowerSwitch:
                case FbTypeNames.VoltageIn:
                case FbTypeNames.TriggeredCurrentIn:
                    return translatedName;
                case FbTypeNames.CurrentIn:
                case FbTypeNames.PwmIn:
                case FbTypeNames.InjectionIgnitionCurrentIn:
                case FbTypeNames.InjectionIgnitionVoltageIn:
                    // The "Gnd" port is exported under the name "Reference".
                    if (translatedName.Equals("Gnd"))
                    {
                        return "Reference"; // In XIL API Model the port "GND", which is internally connected to HSADC_Ref and PwmIn/CurrentIn port "HSADC_Ref", has not "actual" friendly name
                    }

                    return translatedName;
                default:
                    bool customFunction = IsCustomFunction((FunctionBlock)signalPort.FunctionBlock);

                    if (customFunction)
                    {
                        return translatedName;
                    }

                    if (signalPort.PortType != SignalPortType.Signal)
                    {
                        return "Reference";
                    }

                    return translatedName;
            }

            // This is reached only through a break in the digital-out case above, that is, for a
            // non-Signal port of a digital output block.
            if (translatedName.ToLower().Contains("reference 1") || translatedName.ToLower().Contains("external reference"))
            {
                return "High Reference";
            }

            var digitalOutputMode = ((IPluginBlockStructureElement)signalPort.FunctionBlock).GetConfigParameterValue("PluginSection\\DigitalOutputMode");
            // This throws when DigitalOutputMode is missing. Only the exact value "Switch",
            // compared ignoring case, gives "High Reference".
            string digitalOutputModeString = digitalOutputMode.ToString();
            if (string.Compare(digitalOutputModeString, "Switch", true, CultureInfo.InvariantCulture) == 0)
            {
                return "High Reference";
            }
            else
            {
                return "Reference";
            }
        }

        /// <summary>
        /// Adds a signal port item and its links to list of modeled elements
        /// </summary>
        /// <param name="functionBlock">FunctionBlock that owns the signal port</param>
        /// <param name="signalPort">SignalPort to add</param>
        private void AddSignalPort(FunctionBlock functionBlock, SignalPort signalPort)
        {
            // The parent reference is recorded even for ports that are not provided, so that links
            // and IdentifySignalPort can still find the logical signal.
            this.ExportData.ReferenceParent[signalPort] = this.itemStack.Peek().Reference;

            if (signalPort.PortState != PortState.NotProvided)
            {
                ExportItem item = this.itemStack.Peek().AddChild(
                    XmlNames.ExchangeRelationNameToProvidedElements,
                    XmlNames.ExchangeEntityTypeSignalPort,
                    signalPort,
                    true);

                item.PropertyAction = () =>
                {
                    // replace Name with categorized CreateLogical... for different SPorts with same functionname
                    this.ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, CreatePortNameFromPort(signalPort), true);

                    // No properties needed for XIL API switch case
                    if (functionBlock.FunctionBlockTypeName != FbTypeNames.PowerSwitch)
                    {
                        // Only those properties mapped to exchange format
                        MappingRuleHelper.AddPropertiesXPath(
                            signalPort.ConfigurationParameters,
                            signalPort,
                            string.Format(XmlNames.MappingXPathSignalPort, functionBlock.FunctionBlockTypeName),
                            this.ExportData);
                    }
                };
            }

            foreach (ILink link in signalPort.Links)
            {
                this.ExportData.LogicalElectricalLinks.Add(link);
            }
        }

        public static void IdentifyPort(IPort port, ExportData exportData)
        {
            if (port.MainBlock.BlockState != BlockState.NotProvided)
            {
                if (port.IsInnerPort)
                {
                    FunctionLibraryExport.IdentifyFunctionPort(port, exportData);
                }
                else
                {
                    FunctionLibraryExport.IdentifySignalPort(port, exportData);
                }
            }
        }

        private static void IdentifySignalPort(IPort port, ExportData exportData)
        {
            SignalPort signalPort = port as SignalPort;
            if ((signalPort == null) || (exportData == null))
            {
                throw new ArgumentException();
            }

            // Identification writes the whole chain port → logical signal → conditioning. A
            // conditioning that still needs a full entity throws.
            if (exportData.StartEntity(XmlNames.ExchangeEntityTypeSignalPort, signalPort, ExportLevel.Identifying))
            {
                exportData.WriteProperty(XmlNames.ExchangePropertyNameName, CreatePortNameFromPort(signalPort), true);

                // Relation to logical signal
                exportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
                object reference;
                // If the parent is missing, the problem is only reported. StartEntity then
                // receives a null reference.
                if (!exportData.ReferenceParent.TryGetValue(signalPort, out reference))
                {
                    // actually should not happen, because port is part of a topology
                    Console.Error.WriteLine("Signal port does not reference its logical signal");
                }

                if (exportData.StartEntity(XmlNames.ExchangeEntityTypeLogicalSignal, reference, ExportLevel.Identifying))
                {
                    // It's okay to have here logical signal name instead of signal name, as this is even identifying
                    exportData.WriteProperty(XmlNames.ExchangePropertyNameName, CreateLogicalSignalNameFromPort(signalPort), true);

                    // Relation to conditioning
                    exportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
                    object signalConditioningReference;
                    if (!exportData.ReferenceParent.TryGetValue(reference, out signalConditioningReference))
                    {
                        // actually should not happen, because logical signal is part of a topology
                        Console.Error.WriteLine("Logical signal does not reference its signal conditioning");
                    }

                    if (exportData.StartEntity(XmlNames.ExchangeEntityTypeSignalConditioning, signalConditioningReference, ExportLevel.Identifying))
                    {
                        // Signal Conditioning should still provide reference to XMSE.
                        // But X2Model API concept is on the way to extinguish this and is not urgent at the moment.
                        throw new NotImplementedException("Reference of obsolete signal conditioning not yet possible");
                    }

                    exportData.EndEntity();

                    // END Relation to conditioning
                    exportData.EndRelation();
                }

                exportData.EndEntity();

                // END Relation to logical signal
                exportData.EndRelation();
            }

            exportData.EndEntity();
        }

        private static void IdentifyFunctionPort(IPort port, ExportData exportData)
        {
            // Function events are checked before the null check, so a null port throws
            // ArgumentNullException but an event port simply returns.
            if (port is FunctionEvent)
            {
                // Events are currently not part of exchange format
                return;
            }

            if ((port == null) || (exportData == null))
            {
                throw new ArgumentNullException();
            }

            if (port.PortState == PortState.NotProvided)
            {
                return;
            }

            if (exportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionPort, port, ExportLevel.Identifying))
            {
                exportData.WriteProperty(XmlNames.ExchangePropertyNameName, port.Name, true);

                // Relation to function
                exportData.StartRelation(XmlNames.ExchangeRelationNameToEncompassingPort, true);
                // The port's parent sub-block is the reference under which AddFunctions writes
                // its function.
                object reference = port.Parent;
                if (exportData.StartEntity(XmlNames.ExchangeEntityTypeFunction, reference, ExportLevel.Identifying))
                {
                    // Okay, obsolete function have to be available
                    throw new NotImplementedException("Reference of obsolete functions not yet possible");
                }

                exportData.EndEntity();

                // END function
                exportData.EndRelation();
            }

            exportData.EndEntity();
        }

        /// <summary>
        /// Adds a IO channel request
        /// </summary>
        /// <param name="functionBlock">FunctionBlock from FLStruct</param>
        /// <param name="filter">Filter to select specific I/O function blocks</param>
        /// <returns>false in topology mode when a mapped channel exists, true otherwise</returns>
        private bool AddIoChannelRequest(FunctionBlock functionBlock, Func<ChannelRequest, bool> filter)
        {
            ICollection<torneTec.HostCoreServer.SystemConfiguration.HwResourceManagement.IChannelRequest> hwRequirements =
                this.ExportData.SystemConfiguration.HwResourceManagement.Requirements.GetHwRequirements(functionBlock);

            foreach (ChannelRequest channelRequest in hwRequirements)
            {
                ITreeItem channel = this.ExportData.SystemConfiguration.HwResourceManagement.GetMappedChannel(channelRequest);
                if (channel != null && channel.State != ItemState.NotProvided)
                {
                    // Exporting topology: channel request does not need to be exported, as it is not used directly in topology

                    if (this.ModeTopology)
                    {
                        // return false, to *not* export this item
                        // We don't need IOChannelRequest referencing IOChannels in Topology
                        return false;
                    }
                    else if (filter(channelRequest))
                    {
                        // In Configuration mode export the channel to allow updating
                        // Create channel request items, used to transfer mapped hardware channels
                        ExportItem itemReq = this.itemStack.Peek().AddChild(
                            XmlNames.ExchangeRelationNameToProvidedElements,
                            XmlNames.ExchangeEntityTypeIOChannelRequest,
                            channelRequest,
                            true);

                        itemReq.PropertyAction = () =>
                        {
                            // Only map, used properties in exchange format
                            MappingRuleHelper.AddPropertiesXPath(
                            channelRequest,
                            string.Format(XmlNames.MappingXPathIOChannelRequest, functionBlock.FunctionBlockTypeName),
                            this.ExportData);
                        };

                        // Create mapped hardware channel resource. These are referenced at the application level
                        itemReq.AddChild(
                            XmlNames.ExchangeRelationNameToAssignedIOChannels,
                            XmlNames.ExchangeEntityTypeIOChannel,
                            channel,
                            false);
                    }
                }
            }

            // Always add as no partial unresolving depending on the forementioned condition chain is possible
            return true;
        }

        /// <summary>
        /// Adds children of blocks that represent functions, which are also defined as part of model external function or MLD-files
        /// </summary>
        /// <param name="functionBlock">A block from FLStruct which contains functions</param>
        /// <param name="functionBlockTypeName">Functionblock type name represented by the block</param>
        private void AddFunctions(ISubBlock functionBlock, string functionBlockTypeName)
        {
            IEnumerable<Quadruple<string, object, ISubBlock, Func<object, bool>>> functions = CreateFunctionsFromBlock(functionBlock, functionBlockTypeName);

            foreach (Quadruple<string, object, ISubBlock, Func<object, bool>> entry in functions)
            {
                IOFunction function = entry.Third as IOFunction;
                string objectName = entry.First;
                object functionReference = entry.Second;
                ISubBlock functionGroup = entry.Third;
                Func<object, bool> filter = entry.Fourth;
                if (function == null)
                {
                    string itemType = XmlNames.ExchangeEntityTypeFunctionGroup;
                    string mappingXPath = XmlNames.MappingXPathFunctionGroup;

                    // Only FlexRay groups get special entity types, chosen by name: "Global
                    // Functions" or a name starting with "CTR".
                    if (((FunctionBlock)functionBlock).FunctionBlockTypeName.Equals(FbTypeNames.FlexRay))
                    {
                        if (functionGroup.Name.Equals("Global Functions"))
                        {
                            itemType = XmlNames.ExchangeEntityTypeCommonFunctionsFunctionGroup;
                            mappingXPath = XmlNames.MappingXPathCommonFunctionsFunctionGroup;
                        }
                        else if (functionGroup.Name.StartsWith("CTR"))
                        {
                            itemType = XmlNames.ExchangeEntityTypeFlexRayControllerFunctionGroup;
                            mappingXPath = XmlNames.MappingXPathFlexRayControllerFunctionGroup;
                        }
                    }

                    ExportItem item = this.itemStack.Peek().AddChild(
                        XmlNames.ExchangeRelationNameToProvidedElements,
                        itemType,
                        functionReference,
                        true);

                    item.PropertyAction = () =>
                    {
                        // Mapping item group properties
                        MappingRuleHelper.AddPropertiesXPath(functionGroup.ConfigData, functionGroup, string.Format(mappingXPath, ((FunctionBlock)functionBlock).FunctionBlockTypeName), this.ExportData);

                        FunctionBlock fb = functionBlock as FunctionBlock;
                        if (fb != null)
                        {
                            if (fb.FunctionBlockTypeName == FbTypeNames.FlexRay)
                            {
                                Dictionary<string, string> flexRayEnabledParameters = new Dictionary<string, string>()
                                {   // EventInterrupt  ----------------------------------------------------------
                                    { "Enable cyclic operations", "Enable operations" },
                                    { "Enable cyclic reception", "Enable reception" },
                                    { "Enable cyclic transmission", "Enable transmission" },
                                    { "Com cyclic state"   , "Com state" },
                                    { "Com cyclic state " , "Com state" },
                                    { "Com cyclic state ChA" , "Com state" },
                                    { "Com cyclic state ChB" , "Com state" },
                                    { "Enable dynamic event operations", "Enable operations" },
                                    { "Enable dynamic Event operations", "Enable operations" },
                                    { "Enable dynamic event reception", "Enable reception" },
                                    { "Enable dynamic event transmission", "Enable transmission" },
                                    { "Com event state" , "Com state" },
                                    { "Com event state ", "Com state" },
                                    { "Com event state ChA" , "Com state" },
                                    { "Com event state ChB" , "Com state" },
                                    { "Exec tasks with sync only", "Execute tasks with synchronization only" },
                                    { "Coldstart mode", "Cold start mode" },
                                    { "Cycle counter (abs.)", "Cycle counter (absolute)" },
                                };

                                Func<string, IEnumerable<string>> GetFlexRayFunctionParameters = (name) =>
                                {
                                    var list = new List<string>();
                                    // A sub-block with this name missing gives an empty list, not
                                    // an error.
                                    var block = functionGroup.SubBlocks.Cast<ISubBlock>().FirstOrDefault(b => b.Name == name);
                                    if (block == null)
                                    {
                                        return list;
                                    }

                                    foreach (var port in block.InnerPorts.Cast<IPort>().Where(p => p.Enabled))
                                    {
                                        var translatedName = Convert.ToString(port.Properties.GetValue("PortReadOnlyParameters\\TranslatedName").Value);
                                        string id;
                                        if (name.Equals("Memberships"))
                                        {
                                            Regex regex = new Regex(@"Membership (\d+)( State)?");
                                            var match = regex.Match(translatedName);
                                            // Example: "Membership 3 State" gives "Membership
                                            // 3/Status", and "Membership 3" gives "Membership
                                            // 3/Enable". A name that does not match yields
                                            // "Membership /Enable".
                                            var num = match.Groups[1].Value;
                                            if (!match.Groups[2].Success) // the enable parameter
                                            {
                                                id = "Membership " + num + "/Enable";
                                            }
                                            else // the status checkbox
                                            {
                                                id = "Membership " + num + "/Status";
                                            }
                                        }
                                        else
                                        {
                                            id = flexRayEnabledParameters.TryGetValue(translatedName, out var newValue) ? newValue : translatedName;
                                        }

                                        list.Add(id);
                                    }

                                    if (name.StartsWith("WakeupPattern"))
                                    {
                                        // add "Send" unless the wakeup pattern is defined by the FIBEX file, always remove "Receive"
                                        if (!list.Contains("Send"))
                                        {
                                            var config = (IConsistentNode)((IConsistentNode)block.ConfigData["ConfigParameters"])["PluginSection"];
                                            // This cast throws if UseFibexDefinedWUP is missing or
                                            // is not a bool.
                                            bool fibexDefinedWUP = (bool)((IConsistentValue)config["UseFibexDefinedWUP"]).Value;
                                            if (!fibexDefinedWUP)
                                            {
                                                list.Add("Send");
                                            }
                                        }

                                        // "Receive" is never part of the exported list. "Send" is
                                        // added when the pattern is not defined by FIBEX.
                                        list.Remove("Receive");
                                    }

                                    return list;
                                };
                                // Feel free to add any more Parameters you like to have activated! List is complete for SmartHil_FlexRay
                                if (objectName == "Global Functions")
                                {
                                    this.ExportData.WriteProperty("ComCyclicControlAFunction", GetFlexRayFunctionParameters("ComCyclicControlA"));
                                    this.ExportData.WriteProperty("ComCyclicControlBFunction", GetFlexRayFunctionParameters("ComCyclicControlB"));
                                    this.ExportData.WriteProperty("ComCyclicControlABFunction", GetFlexRayFunctionParameters("ComCyclicControlAB"));
                                    this.ExportData.WriteProperty("ComEventControlAFunction", GetFlexRayFunctionParameters("ComEventControlA"));
                                    this.ExportData.WriteProperty("ComEventControlBFunction", GetFlexRayFunctionParameters("ComEventControlB"));
                                    this.ExportData.WriteProperty("ComEventControlABFunction", GetFlexRayFunctionParameters("ComEventControlAB"));
                                    this.ExportData.WriteProperty("CommonStatusAFunction", GetFlexRayFunctionParameters("StatusA"));
                                    this.ExportData.WriteProperty("CommonStatusBFunction", GetFlexRayFunctionParameters("StatusB"));
                                    this.ExportData.WriteProperty("ErrorHookStatusFunction", GetFlexRayFunctionParameters("ErrorHookStatus"));
                                    this.ExportData.WriteProperty("MembershipsFunctionsGroup", GetFlexRayFunctionParameters("Memberships"));
                                    this.ExportData.WriteProperty("SynchronizationTaskFunction", GetFlexRayFunctionParameters("SynchronizationTask"));
                                    this.ExportData.WriteProperty("TimeTableControlFunction", GetFlexRayFunctionParameters("TimetableControl"));
                                }

                                // Substring(0, 3) throws for group names shorter than three
                                // characters.
                                if (objectName.Substring(0, 3).Equals("CTR"))
                                {
                                    this.ExportData.WriteProperty("ResetFunction", GetFlexRayFunctionParameters("Reset"));
                                    this.ExportData.WriteProperty("StatusFunction", GetFlexRayFunctionParameters("Status"));
                                    this.ExportData.WriteProperty("StopAndRestartFunction", GetFlexRayFunctionParameters("StopAndRestart"));
                                    this.ExportData.WriteProperty("WakeupPatternAFunction", GetFlexRayFunctionParameters("WakeupPatternA"));
                                    this.ExportData.WriteProperty("WakeupPatternBFunction", GetFlexRayFunctionParameters("WakeupPatternB"));
                                }
                            }
                        }
                        return;
                    };

                    // Push item on parent stack
                    this.itemStack.Push(item);

                    // Export functions
                    this.AddFunctions(functionGroup, functionBlockTypeName);

                    // Pop item on parent stack
                    this.itemStack.Pop();
                }
                else
                {
                    bool addingFunctionPortEventForFunctionFlexRay = false;

                    string functionEntityType = XmlNames.ExchangeEntityTypeFunction; // let that be fallback

                    // The FlexRay check uses the parent block when there is one, because functions
                    // sit inside a group of the FlexRay block.
                    FunctionBlock owningFunctionBlock = (functionBlock.ParentBlock ?? functionBlock) as FunctionBlock;
                    if (owningFunctionBlock != null && owningFunctionBlock.FunctionBlockTypeName == FbTypeNames.FlexRay)
                    {
                        var config = (IConsistentNode)((IConsistentNode)function.ConfigData["ConfigParameters"])["PluginSection"];

                        if (function.Name.Equals("DeadlineViolationHandling"))
                        {
                            string dlvAppl = GetValue(config, "DLVApplicationCommunicationTask", "Terminate");
                            string dlvSync = GetValue(config, "DLVSynchronizationTask", "Terminate");

                            // XMSE change
                            ExportItem itemFun = this.itemStack.ElementAt(1);
                            // Each FlexRay function adds its properties by wrapping the
                            // grandparent item's PropertyAction: ElementAt(1) is the item one
                            // level below the top of the stack, because the top is the function
                            // group currently being filled. The earlier action is captured and
                            // called first, so the earlier properties are written before the new
                            // ones.
                            var innerAction = itemFun.PropertyAction;
                            itemFun.PropertyAction = () =>
                            {
                                innerAction();
                                this.ExportData.WriteProperty("DLVApplicationCommunicationTask", dlvAppl);
                                this.ExportData.WriteProperty("DLVSynchronizationTask", dlvSync);
                            };
                            // The fallback above for an export order issue many new functionPorts
                            var fePort = function.FunctionPorts.Single(p => p.Name.Equals("DeadlineViolationInterrupt"));
                            if (fePort.Enabled)
                            {
                                ExportItem addedFP = this.itemStack.ElementAt(1).AddChild(XmlNames.ExchangeRelationNameToProvidedEvents, XmlNames.ExchangeEntityTypeEventPort, fePort, true);
                                addedFP.PropertyAction = () =>
                                {
                                    MappingRuleHelper.AddPropertiesXPath(fePort, string.Format(XmlNames.MappingXPathFunctionEventPort, function.Name), this.ExportData);
                                };
                            }

                            continue;
                        }

                        if (function.Name.Equals("FlexRayInterrupts") || function.Name.Equals("ErrorHookInterrupts"))
                        {
                            // This is the FlexRay controller IO Realtime Group "Event Interrupts" or "Error Hook Interrupts".
                            // We need to get or add a corresponding EventGroup, which is placed in the associated IO Realtime Group (reference of "functions")
                            string eventGroupName = "EventGroup_" + functionBlock.ParentBlock.Name + "_" + functionBlock.Name;
                            // The event group is looked up by its name string, so the interrupt
                            // and wakeup-pattern functions of one group share a single event
                            // group.
                            ExportItem addedEventGroupForFlexRay = this.itemStack.ElementAt(1).Children(XmlNames.ExchangeRelationNameToProvidedEvents).SingleOrDefault(ei => ei.Reference.Equals(eventGroupName)); // look for it
                            if (addedEventGroupForFlexRay == null) // if not there, create it
                            {
                                addedEventGroupForFlexRay = this.itemStack.ElementAt(1).AddChild(XmlNames.ExchangeRelationNameToProvidedEvents, XmlNames.ExchangeEntityTypeEventGroup, eventGroupName, true);
                                addedEventGroupForFlexRay.PropertyAction = () => {
                                    this.ExportData.WriteProperty("Name", functionBlock.Name, true);
                                };
                            }

                            var renameportsInterrupts = new Dictionary<string, string>();
                            renameportsInterrupts["AnyErrorHook"] = "Any Error Hook";
                            renameportsInterrupts["ComCycleStartInterrupt"] = "Com Cycle Start";
                            renameportsInterrupts["MissingRateCorrectionError"] = "Missing Rate Correction Error";
                            foreach (IPort port in function.FunctionPorts) // we need to keep the context of 'function'
                            {
                                ExportItem addedFunEventFlexRay = addedEventGroupForFlexRay.AddChild(XmlNames.ExchangeRelationNameToProvidedEvents, XmlNames.ExchangeEntityTypeEventPort, port, true);
                                // Only these three port names are mapped. Any other interrupt port
                                // throws KeyNotFoundException.
                                string concatName = functionBlock.Name + ": " + renameportsInterrupts[port.Name];
                                addedFunEventFlexRay.PropertyAction = () =>
                                {
                                    this.ExportData.WriteProperty("Name", concatName, true);
                                };
                            }

                            continue; // should no longer be consider as a function
                        }

                        if (function.Name.Equals("ComCyclicControlA"))
                        {
                            string initMode = GetValue(config, "InitComCyclicMode", "EnableComCyclic");

                            // XMSE change
                            ExportItem itemFun = this.itemStack.ElementAt(1);
                            var innerAction = itemFun.PropertyAction;
                            itemFun.PropertyAction = () =>
                            {
                                innerAction();
                                this.ExportData.WriteProperty(
                                        "InitCyclicComModeChA",
                                        TranslateInitModeString(initMode));
                            };
                        }

                        if (function.Name.Equals("ComCyclicControlB"))
                        {
                            string initMode = GetValue(config, "InitComCyclicMode", "EnableComCyclic");

                            // XMSE change
                            ExportItem itemFun = this.itemStack.ElementAt(1);
                            var innerAction = itemFun.PropertyAction;
                            itemFun.PropertyAction = () =>
                            {
                                innerAction();
                                this.ExportData.WriteProperty(
                                        "InitCyclicComModeChB",
                                        TranslateInitModeString(initMode));
                            };
                        }

                        if (function.Name.Equals("ComEventControlA"))
                        {
                            string initMode = GetValue(config, "InitComEventMode", "EnableComEvent");

                            // XMSE change
                            ExportItem itemFun = this.itemStack.ElementAt(1);
                            var innerAction = itemFun.PropertyAction;
                            itemFun.PropertyAction = () =>
                            {
                                innerAction();
                                this.ExportData.WriteProperty(
                                        "InitEventComModeChA",
                                        TranslateInitModeString(initMode));
                            };
                        }

                        if (function.Name.Equals("ComEventControlB"))
                        {
                            string initMode = GetValue(config, "InitComEventMode", "EnableComEvent");

                            // XMSE change
                            ExportItem itemFun = this.itemStack.ElementAt(1);
                            var innerAction = itemFun.PropertyAction;
                            itemFun.PropertyAction = () =>
                            {
                                innerAction();
                                this.ExportData.WriteProperty(
                                        "InitEventComModeChB",
                                        TranslateInitModeString(initMode));
                            };
                        }

                        if (function.Name.Equals("SynchronizationTask"))
                        {
                            string startupSyncMode = GetValue(config, "StartupSyncMode", "Smooth");

                            // The ports are keyed by name. The cast to FunctionSignal and to byte
                            // throws for ports of another kind.
                            var initialValues = function.FunctionPorts.ToDictionary(p => p.Name, p => (byte)((FunctionSignal)p).InitialValue);

                            bool enableSync = false;
                            if (initialValues.ContainsKey("EnableSyncService"))
                            {
                                enableSync = initialValues["EnableSyncService"] == 1;
                            }

                            // Unlike EnableSyncService, these two ports must exist, or the
                            // dictionary lookup throws.
                            bool execTasksWithSyncOnly = initialValues["ExecTasksWithSyncOnly"] == 1;
                            bool enableTaskExecution = initialValues["EnableTaskExecution"] == 1;

                            // XMSE change
                            ExportItem itemFun = this.itemStack.ElementAt(1);
                            var innerAction = itemFun.PropertyAction;
                            itemFun.PropertyAction = () =>
                            {
                                innerAction();
                                this.ExportData.WriteProperty(
                                            "StartupSyncMode",
                                            startupSyncMode);

                                // sets the enable checkboxes within the ControlApp
                                this.ExportData.WriteProperty(
                                            "InitialSyncServiceEnable",
                                            enableSync);

                                this.ExportData.WriteProperty(
                                            "InitialExecTasksWithSyncOnly",
                                            execTasksWithSyncOnly);

                                this.ExportData.WriteProperty(
                                            "InitialTaskExecutionEnable",
                                            enableTaskExecution);
                            };

                            functionEntityType = "SynchronizationTaskFunction";
                        }

                        if (function.Name.Equals("Memberships"))
                        {
                            // If no membership port is enabled, nothing is added, including the
                            // Memberships properties on the parent.
                            if (!function.FunctionPorts.Where(p => p.Enabled).Any())
                            {
                                continue;
                            }
                            // a membership contains out groupwise filtered state-out-ports

                            var memFunction = this.itemStack.Peek().AddChild(
                                XmlNames.ExchangeRelationNameToProvidedElements,
                                XmlNames.ExchangeEntityTypeFunctionGroup,
                                functionReference,
                                true);
                            memFunction.PropertyAction = () =>
                            {
                                this.ExportData.WriteProperty("Name", "Memberships", false);
                            };
                            // Membership ports are grouped by the part of their name behind the first underscore
                            var memberships = function.FunctionPorts.GroupBy(p =>
                                p.Name.Substring(p.Name.IndexOf('_') + 1));

                            foreach (var membership in memberships)
                            {
                                ExportItem tmpMembership = memFunction.AddChild(
                                    XmlNames.ExchangeRelationNameToProvidedElements,
                                    "MembershipFunction",
                                    membership,
                                    true);
                                tmpMembership.PropertyAction = () =>
                                {
                                    this.ExportData.WriteProperty("Name", "Membership " + membership.Key, true);
                                };
                                foreach (var port in membership)
                                {
                                    var portReference = (FunctionPort)port;
                                    ExportItem added = tmpMembership.AddChild(
                                        XmlNames.ExchangeRelationNameToProvidedElements,
                                        XmlNames.ExchangeEntityTypeFunctionPort,
                                        portReference,
                                        true);
                                    added.PropertyAction = () =>
                                    {
                                        MappingRuleHelper.AddPropertiesXPath(portReference.ConfigurationParameters, portReference, string.Format(XmlNames.MappingXPathFunctionPort, "Membership"), this.ExportData);
                                    };
                                }
                            }

                            // get ids, controller mode and membership status-out information
                            var flexrayComLink = owningFunctionBlock.AssociatedLinks.Select(l => l.OuterPort).Single(p => p.OwnType.Equals("FlexRayConfig"));
                            var genericConfigData = (IConsistentNode)flexrayComLink.Properties["GenericConfigData"];
                            var membershipConfig = genericConfigData.GetNode("Memberships");
                            bool enableStatusOutport = GetValue(membershipConfig, "EnableStatusOutport", 0.0) == 1.0;
                            var membershipInfos = membershipConfig.Where(prop => prop.Name.StartsWith("Membership")).Cast<IConsistentNode>().Select(prop =>
                            {
                                string id = prop.GetValue("Id").Value as string;
                                // Only the first Controllers entry is checked. When there is no
                                // isControllerMode value, the membership counts as a buffer.
                                var isControllerMode = ((IConsistentNode)prop.GetNode("Controllers").First()).OfType<IConsistentValue>().Where(v => v.Name.Equals("isControllerMode")).Select(v => (double)v.Value == 1.0).SingleOrDefault();
                                return new { id, isControllerMode };
                            });
                            var membershipIdString = string.Join(", ", membershipInfos.Select(d => d.id + "(" + (d.isControllerMode ? "controller" : "buffer") + ")"));

                            // XMSE change
                            ExportItem itemFun = this.itemStack.ElementAt(1);
                            var innerAction = itemFun.PropertyAction;
                            itemFun.PropertyAction = () =>
                            {
                                innerAction();
                                this.ExportData.WriteProperty(
                                            "Memberships",
                                            membershipIdString);
                                this.ExportData.WriteProperty("ProvideMembershipStatusOutPorts", enableStatusOutport);
                            };
                            continue;
                        }

                        if (function.Name.Equals("WakeupPatternA") || function.Name.Equals("WakeupPatternB"))
                        {
                            bool externalWUP = GetValue(config, "UseFibexDefinedWUP", true);
                            if (!externalWUP)
                            {
                                // When the wakeup pattern is not defined by FIBEX, the function is
                                // kept even if all of its ports are filtered out or disabled.
                                addingFunctionPortEventForFunctionFlexRay = true; // that leads remains the mentioned function = filtered functions
                            }

                            string eventGroupName = "EventGroup_" + functionBlock.ParentBlock.Name + "_" + functionBlock.Name;
                            ExportItem addedEventGroupForFlexRay = this.itemStack.ElementAt(1).Children(XmlNames.ExchangeRelationNameToProvidedEvents).SingleOrDefault(ei => ei.Reference.Equals(eventGroupName)); // look for it
                            if (addedEventGroupForFlexRay == null) // if not there, create it
                            {
                                addedEventGroupForFlexRay = this.itemStack.ElementAt(1).AddChild(XmlNames.ExchangeRelationNameToProvidedEvents, XmlNames.ExchangeEntityTypeEventGroup, eventGroupName, true);
                                addedEventGroupForFlexRay.PropertyAction = () => {
                                    this.ExportData.WriteProperty("Name", functionBlock.Name, true);
                                };
                            }

                            var fePort = function.FunctionPorts.Single(p => p.Name.Equals("ReceivePattern"));
                            if (fePort.Enabled)
                            {
                                ExportItem addedFunEventFlexRay = addedEventGroupForFlexRay.AddChild(XmlNames.ExchangeRelationNameToProvidedEvents, XmlNames.ExchangeEntityTypeEventPort, fePort, true);
                                // The last character of the function name, A or B, gives the
                                // channel.
                                char channel = function.Name.Last();
                                string concatName = functionBlock.Name + ": " + "Receive Pattern Ch" + channel;
                                addedFunEventFlexRay.PropertyAction = () =>
                                {
                                    this.ExportData.WriteProperty("Name", concatName, true);
                                };
                            }
                        }
                    }

                    // A function that has only event ports becomes event ports directly, with no
                    // function item. A function with no ports at all also takes this path, because
                    // All() on an empty list is true.
                    if (function.FunctionPorts.Cast<IPort>().All(functionPort => functionPort is FunctionEvent))
                    {
                        foreach (IPort port in function.FunctionPorts)
                        {
                            ExportItem item = this.itemStack.Peek().AddChild(
                                XmlNames.ExchangeRelationNameToProvidedEvents,
                                XmlNames.ExchangeEntityTypeEventPort,
                                port,
                                true);
                            item.PropertyAction = () =>
                            {
                                MappingRuleHelper.AddPropertiesXPath(
                                   port,
                                   string.Format(XmlNames.MappingXPathFunctionEventPort, function.Name),
                                   this.ExportData);
                            };
                        }

                        continue;
                    }

                    if (!addingFunctionPortEventForFunctionFlexRay)
                    {
                        if (function.InnerPorts.Cast<IPort>().All(p => !filter(p) || !p.Enabled))
                        {
                            continue;
                        }
                    }

                    // Remaining are functionPorts and unknown items in case of FlexRay
                    bool allPortsFiltered = function.FunctionPorts.Cast<FunctionPort>().All(functionPort => !filter(functionPort) || functionPort.PortState == PortState.NotProvided);

                    // When every port is filtered out, no function item is pushed. Its ports are
                    // then added under the current parent.
                    if (!allPortsFiltered)
                    {
                        ExportItem item = this.itemStack.Peek().AddChild(
                            XmlNames.ExchangeRelationNameToProvidedElements,
                            functionEntityType,
                            functionReference,
                            true);
                        item.PropertyAction = () =>
                        {
                            // Mapping item options
                            MappingRuleHelper.AddPropertiesXPath(function.ConfigData, function, string.Format(XmlNames.MappingXPathFunction, objectName), this.ExportData);
                        };

                        // Push item as parent on stack, if functions or groups exist below
                        this.itemStack.Push(item);
                    }

                    this.AddFunctionPorts(function, functionReference, filter);

                    if (!allPortsFiltered)
                    {
                        // Pop item as parent on stack, again
                        this.itemStack.Pop();
                    }
                }
            }
        }

        /// <summary>
        /// Helper method to readout value of internal FlexRay FB Parameters (e.g. Initial Communication Modes, ...)
        /// </summary>
        /// <param name="node">The main config tree</param>
        /// <param name="name">The queried Key</param>
        /// <param name="defaultValue">A best guess Value, if not found</param>
        /// <returns>The value of the queried key</returns>
        public static T GetValue<T>(IConsistentNode node, string name, T defaultValue = default(T))
        {
            IConsistentValue value;
            if (node.TryGetValue(name, out value))
            {
                // A stored value of another type makes this cast throw, for example a double read
                // as T = bool.
                return (T)value.Value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Helper Method to translate Configuration Modes from FlexRay FBs to a sharper named human readable version
        /// </summary>
        /// <param name="oldValue">A String from a given FlexRayFB</param>
        /// <returns>returns a fittier String in context of its usage</returns>
        private string TranslateInitModeString(string oldValue)
        {
            var match = flexRayComMode.Match(oldValue);
            // Example: "EnableComCyclicRX" gives "Enable reception only", and "EnableComEvent"
            // gives "Enable communication". A string that does not match also ends up as "Enable
            // transmission only".
            if (match.Groups[1].Value.Equals("Disable"))
            {
                return "Disable communication";
            }
            if (!match.Groups[3].Success)
            {
                return "Enable communication";
            }
            if (match.Groups[3].Value.Equals("RX"))
            {
                return "Enable reception only";
            }

            return "Enable transmission only";
        }

        /// <summary>
        /// Creates functions for configuration
        /// </summary>
        /// <param name="block">FunctionGroup</param>
        /// <param name="functionBlockTypeName">Functionblock type name assigned to this functionGroup</param>
        /// <returns>Possibly artificial functions</returns>
        private static IEnumerable<Quadruple<string, object, ISubBlock, Func<object, bool>>> CreateFunctionsFromBlock(ISubBlock block, string functionBlockTypeName)
        {
            switch (functionBlockTypeName)
            {
                // add more distinct elements here for more highly structed fb
                case FbTypeNames.EngineSimulationSetup:

                    // Create artifical functions for setup check
                    return block.SubBlocks.Cast<ISubBlock>().Where(child => child.Name.Equals("PistonPositions")).Select(child => new Quadruple<string, object, ISubBlock, Func<object, bool>>(child.Name, child, child, o => true));
                case FbTypeNames.AngularClockSetup:
                    return block.SubBlocks.Cast<ISubBlock>().Where(child => child.Name.Equals("AngleVelocity") || child.Name.Equals("AnglePosition")).Select(child => new Quadruple<string, object, ISubBlock, Func<object, bool>>(child.Name, child, child, o => true));
                case FbTypeNames.LambdaDcr:
                    // Only the first sub-block is used, and First() throws if there are none. The
                    // port filters then split its ports into two artificial functions.
                    var loadComponent = block.SubBlocks.Cast<ISubBlock>().First(); // LambdaDCR has only one SignalConditioning at the moment, for api 2.0 (works fine for MMD 4.20) - should be removed if more are implemented.
                    return new[]
                    {
                        new Quadruple<string, object, ISubBlock, Func<object, bool>>("LambdaDCR_Resistor", new object(), loadComponent, o=>{
                            var port = o as IPort;
                            return port != null && port.Name.Equals("ResistorValue");
                        }), // Name 'LambdaDCR_Resistor' is not needed in xil-api. Just to make clear that the function belongs to 'Resistor'.
                        new Quadruple<string, object, ISubBlock, Func<object, bool>>("LambdaDCR_CurrentSource", new object(), loadComponent, o=>{
                            var port = o as IPort;
                            return port != null && port.Name.Equals("OutputCurrent");
                        }) // Name 'LambdaDCR_CurrentSource' is not needed in xil-api. Just to make clear that the function belongs to 'Resistor'
                    };
                case FbTypeNames.LambdaNccr: // Name 'LambdaNccrLoad' shows up for arriving XIL_API's LambdaResistor-Signalconditioning
                    var sigCond = block.SubBlocks.Cast<ISubBlock>().First(); // LambdaNCCR has only one SignalConditioning at the moment (API 2.0) - should be removed if more are implemented.
                    return new[]
                    {
                        new Quadruple<string, object, ISubBlock, Func<object, bool>>("LambdaNCCR_Resistor", new object(), sigCond, o=>{
                            var port = o as IPort;
                            return port != null && port.Name.Equals("ProbeResistorValue");
                        }), // Name 'LambdaNCCR_Resistor' is not needed in xil-api. Just to make clear that the function belongs to 'Resistor'.
                        new Quadruple<string, object, ISubBlock, Func<object, bool>>("LambdaNCCR", new object(), sigCond, o=>{
                            var port = o as IPort;
                            return port != null && port.Name.Equals("MustPumpCurrent");
                        }) // Name 'LambdaNCCR_CurrentSource' is not needed in xil-api. Just to make clear that the function belongs to 'Resistor'.
                    };

                default: // Handle as default use available data
                    return block.SubBlocks.Cast<ISubBlock>().Select(child => new Quadruple<string, object, ISubBlock, Func<object, bool>>(child.Name, child, child, o => true));
            }
        }

        /// <summary>
        /// Adds all function ports, that are within functions and are connected to ports
        /// </summary>
        /// <param name="function">Function that needs to be added</param>
        /// <param name="reference">Reference how to get function</param>
        /// <param name="filter">Filter to know, which ports are connected to function</param>
        private void AddFunctionPorts(ISubBlock function, object reference, Func<object, bool> filter)
        {
            foreach (IPort port in function.InnerPorts.Cast<IPort>().Where(p => filter(p) && !(p is FunctionEvent)))
            {
                if (port.Enabled)
                {
                    FunctionPort functionPort = port as FunctionPort;
                    bool unconnected = port.PortState == PortState.NotProvided;
                    if (unconnected && this.ModeTopology)
                    {
                        // Just reference: We did not add it, but connections make reference to function port necessary
                        // Thus remember that a reference was set
                        this.ExportData.ReferenceParent.Add(port, reference);
                    }
                    else
                    {
                        if (functionPort != null)
                        {
                            string entityType;

                            switch (functionPort.OwnType)
                            {
                                case "FlexRayConfig":
                                case "CANMM":
                                case "LINMM":
                                    entityType = XmlNames.ExchangeEntityTypeFunctionPortConfiguration;
                                    break;
                                default:
                                    entityType = XmlNames.ExchangeEntityTypeFunctionPort;
                                    break;
                            }

                            // Create item for function port
                            ExportItem item = this.itemStack.Peek().AddChild(
                                XmlNames.ExchangeRelationNameToProvidedElements,
                                entityType,
                                port,
                                true);

                            item.PropertyAction = () =>
                            {
                                // Map the port
                                MappingRuleHelper.AddPropertiesXPath(
                                    functionPort.ConfigurationParameters,
                                    functionPort,
                                    string.Format(XmlNames.MappingXPathFunctionPort, function.Name),
                                    this.ExportData);
                            };
                        }
                        else
                        {
                            throw new Exception("Port of a function is no instance of FunctionPort");
                        }
                    }

                    // Links are collected for every enabled port, including ports that are not
                    // connected.
                    foreach (ILink link in port.Links)
                    {
                        this.ExportData.SoftwareLinks.Add(link);
                    }
                }
            }
        }
        #endregion
    }
}
