/*
 * Turns task configuration records into export definitions for the application data exporter. A
 * caller first registers a model with AddModelConfiguration, then passes each task record to
 * AnalizeTaskConfiguration, which always writes into the most recently added configuration. Model
 * tasks become component functions, events and task definitions in the model's or application
 * process's implementation package, with task references added to the application process. FlexRay
 * tasks are matched against the FlexRay function blocks wired to the model and stored as tasks and
 * time-table task groups on a function block reference. The system configuration and exported
 * entities in ExportData are read to resolve blocks, ports and already exported events.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using torneTec.HostCoreServer.IOFunctionLibrary;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using torneTec.HostCoreServer.ModelSupport;
using torneTec.HostCoreServer.SystemConfiguration;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.ApplicationFrame;
using torneTec.ConfigurationDesk.ApplicationDataExporter;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class TaskConfigurationAnalizer
    {
        /// <summary>
        /// Source of the system configuration and of the exported entities searched when linking
        /// asynchronous tasks to existing events.
        /// </summary>
        ExportData ExportData;
        string modelRootPath;
        List<AnalizedConfiguration> analizedConfigurations = new List<AnalizedConfiguration>();

        public TaskConfigurationAnalizer(ExportData exportData)
        {
            ExportData = exportData;

            var systemConfig = ExportData.SystemConfiguration;
            var app = systemConfig.ApplicationId.CoreApplication;
            // Absolute root directory of the application that owns the system configuration.
            modelRootPath = app.GetApplicationAbsDirPath(EApplicationDirTypes.Root);
        }

        public int AddModelConfiguration(Model model)
        {
            AnalizedConfiguration configuration = new AnalizedConfiguration(model);
            analizedConfigurations.Add(configuration);
            // Returns the zero-based position of the new configuration in AnalizedConfigurations,
            // so the first model gives 0 and the second gives 1.
            return analizedConfigurations.Count - 1;
        }

        public List<AnalizedConfiguration> AnalizedConfigurations
        {
            get { return analizedConfigurations; }
        }

        /// <summary>
        /// Needs at least one prior AddModelConfiguration call and does nothing otherwise. Records
        /// whose TaskSourceGroupId is neither "Model" nor "FlexRay" are ignored.
        /// </summary>
        public void AnalizeTaskConfiguration(TaskConfigurationData tcData)
        {
            // Each task record is attributed to the last configuration added, so all tasks of a
            // model must be analyzed before the next model is added.
            var currentConfiguration = analizedConfigurations.LastOrDefault();
            if (currentConfiguration == null)
                return;

            if (tcData.TaskSourceGroupId == "Model")
            {
                var funcDef = new ComponentFunctionDef(tcData);
                currentConfiguration.Model.ImplementationPackage.ProvidedComponentFunctions.Add(funcDef);

                EventDef eventDef = null;

                if (tcData.IsPeriodic)
                {
                    int taskIndex = 0;
                    string taskName = "";
                    string taskId = "";

                    // The simulation-time task always gets the fixed name "Periodic Task 1". Its
                    // timer event takes its period from the function's cycle time restriction,
                    // with offset 0.
                    if (funcDef.IsSimulationTimeProvider)
                    {
                        taskIndex = SystemTimerEventDef.GetNextNumber();
                        taskName = "Periodic Task 1";
                        taskId = "PeriodicTask1";
                        eventDef = new SystemTimerEventDef {
                            Name = String.Format("Timer Event [{0}]", taskName),
                            Id = String.Format( "TimerEvent{0}", taskId),
                            Period = funcDef.CycleTimeRestriction.Period,
                            Offset = 0
                        };
                    }
                    else
                    {
                        if (tcData.PeriodicTask1Exists)
                        {
                            // When a Periodic Task 1 already exists, the number is shifted up by
                            // one. For a function Id ending in 3 this gives taskIndex 4, task
                            // "Periodic Task 4", event Id "SWEvent4[PeriodicTask4]" and, below,
                            // function Id "RunnableFunction4[PeriodicTask4]".
                            taskIndex = ParseLastNumericString(funcDef.Id) + 1;
                        }
                        else
                        {
                            taskIndex = ParseLastNumericString(funcDef.Id);
                        }
                        taskName = String.Format("Periodic Task {0}", taskIndex);
                        taskId = String.Format("PeriodicTask{0}", taskIndex);
                        eventDef = new SoftwareEventDef
                        {
                            Name = String.Format("Software Event {0} [{1}]", taskIndex, taskName),
                            Id =  String.Format( "SWEvent{0}[{1}]", taskIndex, taskId)
                        };
                        currentConfiguration.Model.ImplementationPackage.ProvidedEvents.Add(eventDef);
                    }

                    // The task Id is set before the function is renamed, so the new function Id
                    // can embed taskDef.Id.
                    var taskDef = new TaskDef(tcData, TaskDefSourceMode.User_default) { Id = taskId };
                    taskDef.CreateAccessPoints();
                    funcDef.Name = String.Format("Runnable Function {0} [{1}]", taskIndex, taskName);
                    funcDef.Id = String.Format("RunnableFunction{0}[{1}]", taskIndex, taskDef.Id);
                    
                    // Ordinary periodic tasks are bound to their function and software event
                    // directly and stored in the model package. The simulation-time task goes into
                    // the application process package and is bound only through its TaskRef.
                    if (!funcDef.IsSimulationTimeProvider)
                    {
                        taskDef.AssignedComponentFunction = funcDef;
                        taskDef.AssignedEvent = eventDef;
                        taskDef.SourceMode = TaskDefSourceMode.Model;
                        taskDef.LockModes = "3";
                        currentConfiguration.Model.ImplementationPackage.ProvidedTasks.Add(taskDef);
                        currentConfiguration.ApplicationProcess.AssignedTaskRefs.Add(new TaskRef(taskDef));
                    }
                    else
                    {
                        currentConfiguration.ApplicationProcess.ImplementationPackage.ProvidedEvents.Add(eventDef);
                        currentConfiguration.ApplicationProcess.ImplementationPackage.ProvidedTasks.Add(taskDef);

                        var assignedTaskRef = new TaskRef(taskDef) { AssignedEventRef = new EventRef(eventDef), AssignedComponentFunctionRef = new ComponentFunctionRef(funcDef) };
                        currentConfiguration.ApplicationProcess.AssignedTaskRefs.Add(assignedTaskRef);
                    }
                }

                if (tcData.IsAsynchronous)
                {
                    // The function Id becomes its Name. If the record is also periodic, this
                    // replaces the Id built above.
                    funcDef.Id = funcDef.Name;

                    if (tcData.EventPort != null)
                    {
                        // Looks for an already exported function event linked to this task's Id. A
                        // new timer event is only tried when none is found, so at most one of
                        // foundEvent and sysTEvent is set. If neither exists, the task reference
                        // gets no event.
                        var foundEvent = FindExportedFunctionEvent(tcData.Id);

                        SystemTimerEventDef sysTEvent = null;
                        //align the task with an existing event or create a new one
                        if (foundEvent == null)
                        {
                            sysTEvent = CreateSystemTimerEvent(tcData.EventPort, funcDef);
                            if (sysTEvent != null)
                                currentConfiguration.ApplicationProcess.ImplementationPackage.ProvidedEvents.Add(sysTEvent);
                        }

                        var taskDef = new TaskDef(tcData, TaskDefSourceMode.User_default);

                        taskDef.CreateAccessPoints();
                        currentConfiguration.ApplicationProcess.ImplementationPackage.ProvidedTasks.Add(taskDef);
                        var assignedTaskRef = new TaskRef(taskDef) { AssignedComponentFunctionRef = new ComponentFunctionRef(funcDef) };

                        if (foundEvent != null)
                            assignedTaskRef.AssignedEventRef = new EventRef(foundEvent);

                        if (sysTEvent != null)
                            assignedTaskRef.AssignedEventRef = new EventRef(sysTEvent);

                        currentConfiguration.ApplicationProcess.AssignedTaskRefs.Add(assignedTaskRef);                        
                    }
                    else
                    {
                        // Create mandatory software event
                        var swEvent = new SoftwareEventDef
                        {
                            Name = String.Format("Software Event [{0}]", funcDef.Name),
                            Id = String.Format("SWEvent_{0}", funcDef.Id)
                        };
                        // The software event and the task are stored in the model package, and the
                        // task binds the function and event itself, so its TaskRef carries no
                        // separate refs.
                        currentConfiguration.Model.ImplementationPackage.ProvidedEvents.Add(swEvent);

                        // create asynchronous task
                        var taskDef = new TaskDef(tcData, TaskDefSourceMode.Model) { AssignedComponentFunction = funcDef, AssignedEvent = swEvent };

                        taskDef.CreateAccessPoints();
                        currentConfiguration.Model.ImplementationPackage.ProvidedTasks.Add(taskDef);
                        var assignedTaskRef = new TaskRef(taskDef);
                        currentConfiguration.ApplicationProcess.AssignedTaskRefs.Add(assignedTaskRef);
                    }
                }
            }
            else if (tcData.TaskSourceGroupId == "FlexRay")
            {

                // Everything that is not a model task here is a FlexRay task.
                AnalyzeFlexRayTask(tcData, currentConfiguration);
            }
        }

        void AnalyzeFlexRayTask(TaskConfigurationData tcData, AnalizedConfiguration currentConfiguration)
        {
            // Cycle-start task Ids carry a configuration number. For
            // "FlexRay_TID_CycleStart_CTRO_c2", configId is "2" and the synchronization task Id
            // becomes "FlexRay_Synchronization task_T2".
            var match = Regex.Match(tcData.Id, @"^FlexRay_TID_CycleStart_CTRO_c(\d+)$");
            if (match.Success)
            {
                var configId = match.Groups[1].Value;
                var flexrayBlocks = GetAllFlexRayFunctionBlocks(currentConfiguration.Model.ImplementationPackage.Id);

                // Compares each block's ConfigParameters/PluginSection/ConfigId value with the
                // captured digits using Equals, so the stored value must equal the string.
                // SingleOrDefault throws if more than one block matches.
                var block = flexrayBlocks.SingleOrDefault(b => ((IConsistentValue)GetElement(b.ConfigData, "ConfigParameters", "PluginSection", "ConfigId")).Value.Equals(configId));
                if(block == null)
                    throw new Exception("A FlexRay block with the configuration ID " + configId + " was not found.");

                // Reuses an existing reference to the same block, so all tasks of one block share
                // a single FunctionBlockRef.
                var cfgBlock = currentConfiguration.ApplicationProcess.FunctionBlocks.SingleOrDefault(bref => bref.ReferencedBlock == block);
                if(cfgBlock == null)
                {
                    cfgBlock = new FunctionBlockRef(block);
                    currentConfiguration.ApplicationProcess.FunctionBlocks.Add(cfgBlock);
                }

                var synchTask = new FlexRayTaskDef(tcData);
                synchTask.Id = "FlexRay_Synchronization task_T" + configId;
                synchTask.Name = synchTask.Id;
                synchTask.LockModes = "3";
                cfgBlock.ProvidedTasks.Add(synchTask);
            }
            else
            {
                var flexrayTasks = GetAllGenericFlexRayTaskData(currentConfiguration.Model.ImplementationPackage.Id);
                // Finds the generic task node whose TaskID equals the record Id. Unknown Ids are
                // skipped silently, and more than one match makes SingleOrDefault throw.
                var task = flexrayTasks.SingleOrDefault(t => ((IConsistentValue)t.Item1["TaskID"]).Value.Equals(tcData.Id));

                if(task == null)
                {
                    // FlexRay task not found
                    return;
                }
                var block = task.Item2;

                var cfgBlock = currentConfiguration.ApplicationProcess.FunctionBlocks.SingleOrDefault(bref => bref.ReferencedBlock == block);
                if(cfgBlock == null)
                {
                    cfgBlock = new FunctionBlockRef(block);
                    currentConfiguration.ApplicationProcess.FunctionBlocks.Add(cfgBlock);
                }

                // The task node sits under a group node inside a time-table node. IsSync is read
                // from the time table and counts as set when its double value is above zero. Only
                // tasks in a group named "Tasks" are application tasks.
                var isSync = (double)((IConsistentValue)((IConsistentNode)task.Item1.Parent.Parent)["IsSync"]).Value > 0;
                var isApplicationTask = task.Item1.Parent.Name.Equals("Tasks");

                var flexrayTaskDef = new FlexRayTaskDef(tcData);

                flexrayTaskDef.Name = (string)((IConsistentValue)task.Item1["TaskName"]).Value;
                flexrayTaskDef.Id = "FlexRay_" + flexrayTaskDef.Name;
                // Comma-separated vectors are split into arrays, for example "0,5" becomes
                // {"0","5"}.
                flexrayTaskDef.Offset = Convert.ToString(((IConsistentValue)task.Item1["StartDelayVec"]).Value).Split(',');
                flexrayTaskDef.Deadline = Convert.ToString(((IConsistentValue)task.Item1["DeadlineVec"]).Value).Split(',');
                flexrayTaskDef.CycleRepetition = Convert.ToString(((IConsistentValue)task.Item1["CycleRepetition"]).Value);
                flexrayTaskDef.BaseCycle = Convert.ToString(((IConsistentValue)task.Item1["BaseCycle"]).Value);
                flexrayTaskDef.EndCycle = Convert.ToString(((IConsistentValue)task.Item1["EndCycle"]).Value);
                // A missing WCET entry is exported as the text "<unavailable>".
                flexrayTaskDef.WorstCaseExecutionTime = Convert.ToString(FunctionLibraryExport.GetValue<object>(task.Item1, "WCET", "<unavailable>"));
                flexrayTaskDef.IsSync = isSync ? "True" : "False";
                flexrayTaskDef.IsApplicationTask = isApplicationTask ? "True" : "False";
                flexrayTaskDef.LockModes = "3";
                cfgBlock.ProvidedTasks.Add(flexrayTaskDef);

                var timeTableName = (string)((IConsistentValue)((IConsistentNode)task.Item1.Parent.Parent)["TimeTableID"]).Value;
                // Tasks are grouped per time table by TimeTableID. The group is created the first
                // time a time table appears on this block reference and reused afterwards.
                var taskGroup = cfgBlock.ProvidedTaskGroups.SingleOrDefault(tg => tg.Name.Equals(timeTableName));
                if(taskGroup == null)
                {
                    taskGroup = new TaskGroupDef(timeTableName);
                    cfgBlock.ProvidedTaskGroups.Add(taskGroup);
                }
                taskGroup.ContainedTasks.Add(flexrayTaskDef);
            }            
        }

        /// <summary>
        /// Walks every FlexRay block connected to the model, taking each "FlexRayConfig" port and
        /// its GenericConfigData. Under that node it descends through TimeTables, each time table,
        /// each group and each task, and pairs every task node with its block.
        /// </summary>
        IEnumerable<Tuple<IConsistentNode, FunctionBlock>> GetAllGenericFlexRayTaskData(string modelId)
        {
            var flexrayBlocks = GetAllFlexRayFunctionBlocks(modelId);

            return flexrayBlocks.SelectMany(b => 
                b.AssociatedLinks.Select(l => l.OuterPort).Where(p => p.OwnType.Equals("FlexRayConfig")).Select(p => new { port = (IPort)p, block = b }))
                .Select(p => new { data = (IConsistentNode)p.port.Properties["GenericConfigData"], block = p.block}).
                SelectMany(data => ((IConsistentNode)data.data["TimeTables"]).OfType<IConsistentNode>().Select(tt => new { timetable = tt, block = data.block })).
                    SelectMany(tt => tt.timetable.OfType<IConsistentNode>().SelectMany(group => group.OfType<IConsistentNode>().Select
                        (task => new Tuple<IConsistentNode, FunctionBlock>(task, tt.block))));
        }

        /// <summary>
        /// Returns an empty sequence when the system has no FrECU component. Otherwise it keeps
        /// only "TypeA_FlexRay" blocks whose FlexRay port leads to the given model.
        /// </summary>
        IEnumerable<FunctionBlock> GetAllFlexRayFunctionBlocks(string modelId)
        {
            var flexrayComponent = ExportData.SystemConfiguration.GetComponent(torneTec.HostCoreServer.SystemConfiguration.ComponentType.FrECU);
            if (flexrayComponent == null)
                return Enumerable.Empty<FunctionBlock>();
            return ExportData.SystemConfiguration.GetBlockCollection(flexrayComponent).OfType<FunctionBlock>().Where(b => b.FunctionBlockTypeName.Equals("TypeA_FlexRay") && IsConnectedToModel(b, modelId));
        }
        bool IsConnectedToModel(FunctionBlock block, string modelId)
        {
            // A block without a "FlexRayConfig" port is not connected. More than one such port
            // makes SingleOrDefault throw. The port's main block is cast to ModelBlock.
            var frPort = block.AssociatedLinks.Select(l => l.OuterPort).SingleOrDefault(p => p.OwnType.Equals("FlexRayConfig"));
            if (frPort == null)
                return false;
            return ((ModelBlock)frPort.MainBlock).ModelId.Equals(modelId);
        }
        IConsistentElement GetElement(IConsistentNode rootNode, params string[] pathParts)
        {
            // Walks the path one name at a time from the root node. For example,
            // ("ConfigParameters","PluginSection","ConfigId") yields
            // root["ConfigParameters"]["PluginSection"]["ConfigId"]. Every element before the last
            // must be an IConsistentNode, or the cast fails. An empty path returns rootNode.
            return pathParts.Aggregate((IConsistentElement)rootNode, (currentElement, pathPart) => ((IConsistentNode)currentElement)[pathPart]);
        }

        public static string GetPropertyValue(object obj, string propertyName)
        {
            // Looks up public and non-public instance properties by name through reflection. A
            // missing property yields an empty string, and a null value converts to an empty
            // string too.
            var property = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null)
                return String.Empty;
            return Convert.ToString(property.GetValue(obj, null));
        }

        private FunctionEvent FindExportedFunctionEvent(string taskId)
        {
            // Searches all exported entities for a FunctionEvent with a link whose outer port is a
            // trigger event port carrying this task Id. The first such event is returned, or null.
            var foundObjects = ExportData.FindExportedEntities(delegate(object o)
            {
                FunctionEvent fe = o as FunctionEvent;
                if (fe != null)
                {
                    return fe.Links.Cast<ILink>().Any(l =>
                        l.OuterPort is ITriggerEventPort && taskId.Equals(((ITriggerEventPort)l.OuterPort).TaskId));

                }
                return false;
            });

            var foundObject = foundObjects.FirstOrDefault();
            return foundObject as FunctionEvent;
        }

        private SystemTimerEventDef CreateSystemTimerEvent(ITriggerEventPort eventPort, ComponentFunctionDef function)
        {
            SystemTimerEventDef sysTEvent = null;
            // Only the first link whose inner port is a FunctionEvent is examined. The event's
            // main block must be a plugin block whose type name contains "TimerEvent".
            var iLink = eventPort.Links.Cast<ILink>().FirstOrDefault(l => l.InnerPort is FunctionEvent);
            if (iLink != null)
            {
                var plugInBlock = ((FunctionEvent)iLink.InnerPort).MainBlock as IPluginFunctionBlock;
                if (plugInBlock != null)
                {
                    if (plugInBlock.TypeId.typeName.Contains("TimerEvent"))
                        sysTEvent = new SystemTimerEventDef()
                        {
                            Name = String.Format("Timer Event [{0}]", function.Name),
                            Id = String.Format("TimerEvent{0}", function.Id),
                            Offset = (double)plugInBlock.GetConfigParameterValue("PluginSection\\Offset"),
                            Period = (double)plugInBlock.GetConfigParameterValue("PluginSection\\Period")
                        };
                }
            }

            // Null when there is no suitable link, no plugin block or no timer type. The caller
            // then adds no new event.
            return sysTEvent;
        }

        private string GetTaskId(ComponentFunctionDef func)
        {
            string taskId = "";
            return taskId;
        }

        private int ParseLastNumericString(string value)
        {
            // Matches the trailing run of digits. For "Task12" the first match is "12" and the
            // result is 12. For an Id without trailing digits the match is empty, TryParse fails
            // and 0 is returned. A digit run too large for int also gives 0.
            Regex valueRegEx = new Regex("[0-9]*$");

            var matches = valueRegEx.Matches(value);
            int retValue;
            if (matches.Count > 0 && int.TryParse(matches[0].Value, out retValue))
                return retValue;
            return 0;
        }
    }
}
