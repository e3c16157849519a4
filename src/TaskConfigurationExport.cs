/*
 * Collects the task settings of the current application from the task management data model and
 * writes the resulting event, component function and task definitions into an ExportData. Export
 * builds a one-shot instance and runs DoExport. DoExport first resolves the relation and data
 * accessors into fields, then reads each task inside a read transaction and hands it to the
 * analyzer as a TaskConfigurationData. After the transaction ends, the static Write helpers write
 * the implementation package of the analyzer's last analyzed configuration; these helpers can also
 * be called on their own.
 */
using System;
using System.Linq;
using torneTec.HostCoreServer.SystemConfiguration;
using torneTec.HostCoreServer.ApplicationFrame;
using TorneTec.Hbc.Data;
using torneTec.HostCoreServer.ModelSupport;
using System.Collections.Generic;
using torneTec.Hcs.DataModel;
using torneTec.HostCoreServer;
using System.Text.RegularExpressions;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    internal class TaskConfigurationExport
    {
        /// <summary>
        /// These are set in DoExport before any read. AnalizeTaskEntity depends on them, so it must
        /// only run after that setup.
        /// </summary>
        private ISystemConfiguration isc;
        private ICoreApplication coreApplication;
        private TaskManagement taskManager;
        private IAccessTransaction trans;
        private IRelationAccessor relApplications;
        private IRelationAccessor relApplicationToTask;
        private IRelationAccessor relApplicationToGroup;
        private IRelationAccessor relGroupToTask;
        private IDataAccessor<string> dacName;
        private IDataAccessor<string> dacId;
        private IDataAccessor<int> dacNumberOfAcceptedOverruns;
        private IDataAccessor<string> dacDataAcquisitionRasterName;
        private IDataAccessor<bool> dacEnableRealTimeTesting;
        private IDataAccessor<int> dacTaskPriority;
        private IDataAccessor<int> dacRelativeTaskPriority;
        private IDataAccessor<string> dacSchedulingPolicy;
        private IDataAccessor<string> dacSourceGroupId;
        private IDataAccessor<string> dacTaskTriggerInformation;
        private IDataAccessor<string> dacTaskFunctionalityInformation;
        private IDataAccessor<string> dacTaskType;
        private IDataAccessor<bool> dacRegistered;
        private IDataAccessor<double> dacPeriod;
        private IDataAccessor<double> dacOffset;

        private readonly ExportData ExportData;
        /// <summary>
        /// AnalizeTaskEntity matches these ports to tasks by TaskId.
        /// </summary>
        private readonly IList<ITriggerEventPort> eventPorts;
        private readonly TaskConfigurationAnalizer taskConfigAnalizer;
        private readonly string currentModelId;

        private TaskConfigurationExport(ExportData exportData, IList<ITriggerEventPort> eventPorts, TaskConfigurationAnalizer analizer, string currentModelId)
        {
            this.ExportData = exportData;
            this.eventPorts = eventPorts;
            this.taskConfigAnalizer = analizer;
            this.currentModelId = currentModelId;
        }

        /// <summary>
        /// Each call uses a fresh instance, so the accessor fields are never shared between
        /// exports.
        /// </summary>
        public static void Export(ExportData exportData, IList<ITriggerEventPort> eventPorts, TaskConfigurationAnalizer analizer, string currentModelId)
        {
            TaskConfigurationExport taskConfigExport = new TaskConfigurationExport(exportData, eventPorts, analizer, currentModelId);
            taskConfigExport.DoExport();
        }

        private void DoExport()
        {
            isc = ExportData.SystemConfiguration;
            coreApplication = isc.ApplicationId.CoreApplication;
            // The cast to TaskManagement gives access to the data and transaction aspects used for
            // every lookup below.
            taskManager = (TaskManagement)coreApplication.TaskManagement;
            // The relation and attribute names must match the task management data model; each
            // lookup is done once and reused for every task node.
            relApplications = taskManager.Access.DataAspect.GetRelationAccessor("TmgtApplicationEntities");
            relApplicationToTask = taskManager.Access.DataAspect.GetRelationAccessor("ApplicationToTask");
            relApplicationToGroup = taskManager.Access.DataAspect.GetRelationAccessor("ApplicationToGroup");
            relGroupToTask = taskManager.Access.DataAspect.GetRelationAccessor("GroupToTask");

            dacId = taskManager.Access.DataAspect.GetDataAccessor<string>("Id", false);
            dacSourceGroupId = taskManager.Access.DataAspect.GetDataAccessor<string>("TaskSourceGroupId", false);
            dacTaskType = taskManager.Access.DataAspect.GetDataAccessor<string>("Type", false);
            dacName = taskManager.Access.DataAspect.GetDataAccessor<string>("Name", false);
            dacNumberOfAcceptedOverruns = taskManager.Access.DataAspect.GetDataAccessor<int>("NumberOfAcceptedOverruns", false);
            dacDataAcquisitionRasterName = taskManager.Access.DataAspect.GetDataAccessor<string>("DataAcquisitionRasterName", false);
            dacEnableRealTimeTesting = taskManager.Access.DataAspect.GetDataAccessor<bool>("EnableRealTimeTesting", false);
            dacTaskPriority = taskManager.Access.DataAspect.GetDataAccessor<int>("TaskPriority", false);
            dacRelativeTaskPriority = taskManager.Access.DataAspect.GetDataAccessor<int>("RelativeTaskPriority", false);
            dacSchedulingPolicy = taskManager.Access.DataAspect.GetDataAccessor<string>("SchedulingPolicy", false);

            dacTaskTriggerInformation = taskManager.Access.DataAspect.GetDataAccessor<string>("TaskTriggerInformation", false);
            dacTaskFunctionalityInformation = taskManager.Access.DataAspect.GetDataAccessor<string>("TaskFunctionalityInformation", false);
            dacRegistered = taskManager.Access.DataAspect.GetDataAccessor<bool>("Registered", false);
            dacPeriod = taskManager.Access.DataAspect.GetDataAccessor<double>("Period", false);
            dacOffset = taskManager.Access.DataAspect.GetDataAccessor<double>("Offset", false);

            try
            {
                HashSet<String> taskIds = new HashSet<String>();

                // All reads of task nodes happen inside this read transaction, and the finally
                // block ends it even when analysis throws.
                trans = taskManager.Access.TransactionAspect.StartReadTransaction();

                // Picks the first top node whose Id equals currentModelId. If none matches, no
                // task is analyzed, but the write step after the transaction still runs.
                IObjectBase applicationNode = relApplications.TopNodes.FirstOrDefault(a =>
                    currentModelId.Equals(dacId.GetValue(a)));

                if (applicationNode != null)
                {
                    bool periodicTask1Exists = false;
                    //Ermittlung Periodische Task
                    foreach (IObjectBase taskNode in relApplicationToTask.Children(applicationNode))
                    {
                        string id = dacId.GetValue(taskNode);
                        if (String.Equals(id, "PeriodicTask1"))
                        {
                            periodicTask1Exists = true;
                        }

                    }

                    foreach (IObjectBase taskNode in relApplicationToTask.Children(applicationNode))
                    {
                        string id = dacId.GetValue(taskNode);
                        // Null or empty Ids are skipped and each Id is analyzed once. Direct tasks
                        // come before group tasks, so a task that is both direct and in a group is
                        // analyzed from its direct node.
                        if (!String.IsNullOrEmpty(id) && !taskIds.Contains(id))
                        {
                            taskIds.Add(id);
                            AnalizeTaskEntity(taskManager, taskNode, id, periodicTask1Exists);
                        }
                    }

                    // Tasks of every group of the application follow, sharing the same set of seen
                    // Ids.
                    foreach (IObjectBase groupNode in relApplicationToGroup.Children(applicationNode))
                    {
                        foreach (IObjectBase groupTaskNode in relGroupToTask.Children(groupNode))
                        {
                            string id = dacId.GetValue(groupTaskNode);
                            if (!String.IsNullOrEmpty(id) && !taskIds.Contains(id))
                            {
                                taskIds.Add(id);
                                AnalizeTaskEntity(taskManager, groupTaskNode, id, periodicTask1Exists);
                            }
                        }
                    }
                }
            }
            finally
            {
                taskManager.Access.TransactionAspect.EndReadTransaction(trans);
            }

            {
                // Writing uses the analyzer's model rather than the data model and happens after
                // the transaction has ended. Last() throws when no configuration has been
                // analyzed.
                ImplementationPackageDef implPackageDef = taskConfigAnalizer.AnalizedConfigurations.Last().Model.ImplementationPackage;
                // Each section is written only when it has entries, so no empty relation appears
                // in the export.
                if (implPackageDef.ProvidedEvents.Count > 0)
                {
                    WriteEvents(ExportData, implPackageDef.ProvidedEvents);
                }
                if (implPackageDef.ProvidedComponentFunctions.Count > 0)
                {
                    WriteComponentFunctions(ExportData, implPackageDef.ProvidedComponentFunctions);
                }
                if (implPackageDef.ProvidedTasks.Count > 0)
                {
                    WriteTasks(ExportData, implPackageDef.ProvidedTasks,
                        XmlNames.ExchangeRelationNameToProvidedTasks);
                }
            }
        }

        /// <summary>
        /// Copies every attribute of one task node into a TaskConfigurationData and passes it to
        /// the analyzer. Name is the bracketed part of the task name, while TaskName keeps the full
        /// text.
        /// </summary>
        private void AnalizeTaskEntity(TaskManagement tmgr, IObjectBase taskConfig, string id, bool periodicTask1Exists)
        {
            //Kann auch null sein
            ITriggerEventPort eventPort = eventPorts.FirstOrDefault(p =>
                id.Equals(p.TaskId));
            string name = dacName.GetValue(taskConfig);
            TaskConfigurationData config = new TaskConfigurationData()
            {
                TaskName = name,
                Name = ExtractStringInBrackets(name),
                Id = id,
                DataAcquisitionRasterName = dacDataAcquisitionRasterName.GetValue(taskConfig),
                EnableRealTimeTesting = dacEnableRealTimeTesting.GetValue(taskConfig),
                NumberOfAcceptedOverruns = dacNumberOfAcceptedOverruns.GetValue(taskConfig),
                Offset = dacOffset.GetValue(taskConfig),
                Period = dacPeriod.GetValue(taskConfig),
                Registered = dacRegistered.GetValue(taskConfig),
                RelativeTaskPriority = dacRelativeTaskPriority.GetValue(taskConfig),
                SchedulingPolicy = dacSchedulingPolicy.GetValue(taskConfig),
                TaskFunctionalityInformation = dacTaskFunctionalityInformation.GetValue(taskConfig),
                TaskPriority = dacTaskPriority.GetValue(taskConfig),
                TaskSourceGroupId = dacSourceGroupId.GetValue(taskConfig),
                TaskTriggerInformation = dacTaskTriggerInformation.GetValue(taskConfig),
                Type = dacTaskType.GetValue(taskConfig),
                EventPort = eventPort,
                PeriodicTask1Exists = periodicTask1Exists
            };

            taskConfigAnalizer.AnalizeTaskConfiguration(config);
        }

        /// <summary>
        /// Opens the provided-events relation and writes only software and system timer events.
        /// Events of any other type are left out, and the relation is opened even when no event is
        /// written.
        /// </summary>
        public static void WriteEvents(ExportData exportData, IEnumerable<EventDef> events)
        {
            exportData.StartRelation(XmlNames.ExchangeRelationNameToProvidedEvents);

            foreach (EventDef evt in events)
            {
                switch (evt.EventType)
                {
                    case EventDefType.SoftwareEvent:
                        {
                            WriteSoftwareEvent(exportData, (SoftwareEventDef)evt);

                            continue;
                        }
                    case EventDefType.SystemTimerEvent:
                        {
                            WriteSystemTimerEvent(exportData, (SystemTimerEventDef)evt);

                            continue;
                        }
                }
            }
            exportData.EndRelation();
        }

        /// <summary>
        /// EndEntity is called with the event whether or not StartEntity accepted it, which keeps
        /// starts and ends paired.
        /// </summary>
        private static void WriteSoftwareEvent(ExportData exportData, SoftwareEventDef evt)
        {
            if (exportData.StartEntity(XmlNames.ExchangeEntityTypeSoftwareEvent, evt, ExportLevel.All))
            {
                exportData.WriteAttributedProperties(evt);
            }
            exportData.EndEntity(evt);
        }

        /// <summary>
        /// Uses the same pairing as the software event writer, under the system timer entity type.
        /// </summary>
        private static void WriteSystemTimerEvent(ExportData exportData, SystemTimerEventDef evt)
        {
            if (exportData.StartEntity(XmlNames.ExchangeEntityTypeSystemTimerEvent, evt, ExportLevel.All))
            {
                exportData.WriteAttributedProperties(evt);
            }
            exportData.EndEntity(evt);
        }

        /// <summary>
        /// Each component function becomes one entity inside the provided component functions
        /// relation.
        /// </summary>
        public static void WriteComponentFunctions(ExportData exportData, IEnumerable<ComponentFunctionDef> compFunctions)
        {
            exportData.StartRelation(XmlNames.ExchangeRelationNameToProvidedComponentFunctions);

            foreach (ComponentFunctionDef compFunction in compFunctions)
            {
                WriteComponentFunction(exportData, compFunction);
            }
            exportData.EndRelation();
        }

        /// <summary>
        /// Restrictions are nested in one relation, which is written only when at least one
        /// restriction exists. Their StartEntity results are ignored, so their properties are
        /// always written.
        /// </summary>
        private static void WriteComponentFunction(ExportData exportData, ComponentFunctionDef compFunction)
        {
            if (exportData.StartEntity(XmlNames.ExchangeEntityTypeComponentFunction, compFunction, ExportLevel.All))
            {
                exportData.WriteAttributedProperties(compFunction);

                if (compFunction.PriorityRestriction != null || compFunction.CycleTimeRestriction != null)
                {
                    exportData.StartRelation(XmlNames.ExchangeRelationNameToRestrictions);

                    if (compFunction.PriorityRestriction != null)
                    {
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeTaskPriorityRestriction,
                            compFunction.PriorityRestriction, ExportLevel.All);
                        exportData.WriteAttributedProperties(compFunction.PriorityRestriction);
                        exportData.EndEntity(compFunction.PriorityRestriction);
                    }

                    if (compFunction.CycleTimeRestriction != null)
                    {
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeCycleTimeRestriction,
                            compFunction.CycleTimeRestriction, ExportLevel.All);
                        exportData.WriteAttributedProperties(compFunction.CycleTimeRestriction);
                        exportData.EndEntity(compFunction.CycleTimeRestriction);
                    }
                    exportData.EndRelation();
                }
            }
            exportData.EndEntity(compFunction);
        }

        /// <summary>
        /// The caller supplies the relation name, so the same writer serves both provided tasks and
        /// the tasks contained in a group.
        /// </summary>
        public static void WriteTasks(ExportData exportData, IEnumerable<TaskDef> tasks, string relationName)
        {
            exportData.StartRelation(relationName);

            foreach (TaskDef task in tasks)
            {
                WriteTask(exportData, task);
            }

            exportData.EndRelation();
        }

        /// <summary>
        /// DoExport does not call this. Each group writes its contained tasks through WriteTasks.
        /// </summary>
        public static void WriteTaskGroups(ExportData exportData, IEnumerable<TaskGroupDef> taskGroups)
        {
            exportData.StartRelation(XmlNames.ExchangeRelationNameToProvidedTaskGroups);

            foreach (TaskGroupDef taskGroup in taskGroups)
            {
                WriteTaskGroup(exportData, taskGroup);
            }

            exportData.EndRelation();
        }

        /// <summary>
        /// The entity type comes from the task itself. The task configuration is always written,
        /// while the event and component function assignments are written only when set.
        /// </summary>
        private static void WriteTask(ExportData exportData, TaskDef task)
        {
            if (exportData.StartEntity(task.EntityTypeName, task, ExportLevel.All))
            {
                exportData.WriteAttributedProperties(task);

                exportData.StartRelation(XmlNames.ExchangeRelationNameToAssignedTaskConfiguration);
                exportData.StartEntity(XmlNames.ExchangeEntityTypeTaskConfiguration, task.TaskConfiguration, ExportLevel.All);
                exportData.WriteAttributedProperties(task.TaskConfiguration);
                exportData.EndEntity(task.TaskConfiguration);
                exportData.EndRelation();

                if (task.AssignedEvent != null)
                {
                    exportData.StartRelation(XmlNames.ExchangeRelationNameToAssignedEvents);
                    exportData.StartEntity("", task.AssignedEvent, ExportLevel.Reference);
                    exportData.EndEntity();
                    exportData.EndRelation();
                }

                if (task.AssignedComponentFunction != null)
                {
                    exportData.StartRelation(XmlNames.ExchangeRelationNameToAssignedComponentFunctions);
                    exportData.StartEntity("", task.AssignedComponentFunction, ExportLevel.Reference);
                    exportData.EndEntity();
                    exportData.EndRelation();
                }

                // The access point relation is left out when the task has none.
                if (task.AccessPoints.Any())
                {
                    exportData.StartRelation(XmlNames.ExchangeRelationNameToAccessPoints);
                    foreach (AccessPointDef ap in task.AccessPoints)
                    {
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeAccessPoint, ap, ExportLevel.All);
                        exportData.WriteAttributedProperties(ap);
                        exportData.EndEntity(ap);
                    }
                    exportData.EndRelation();
                }
            }
            exportData.EndEntity(task);
        }

        private static void WriteTaskGroup(ExportData exportData, TaskGroupDef taskGroup)
        {
            // Contained tasks are written inside the group entity only when StartEntity accepts
            // it; the group is closed either way.
            if (exportData.StartEntity(XmlNames.ExchangeEntityTypeTaskGroup, taskGroup, ExportLevel.All))
            {
                exportData.WriteAttributedProperties(taskGroup);

                WriteTasks(exportData, taskGroup.ContainedTasks, XmlNames.ExchangeRelationNameToContainedTasks);
            }
            exportData.EndEntity(taskGroup);
        }

        /// <summary>
        /// Returns the text between the brackets at the end of the name, or the whole name when it
        /// does not end with a bracketed part. For example, 'Sampler[Fast]' gives 'Fast', and
        /// 'Sampler' stays 'Sampler'. The input must not be null, because Regex.Matches throws on
        /// null.
        /// </summary>
        private string ExtractStringInBrackets(String fullString)
        {
            string result = fullString;
            //Extract last string in brackets ('abc([subString])')
            Regex inBrackets = new Regex(@"\[.+\]$");
            MatchCollection inBracketsMatches = inBrackets.Matches(fullString);
            if (inBracketsMatches.Count > 0)
            {
                // The pattern needs at least one character between the brackets, so a match is at
                // least three characters long and the trim leaves at least one character.
                result = inBracketsMatches[0].Value;
                if (result.Length >= 3)
                {
                    //Remove first and last character ([...]):
                    result = result.Substring(1, result.Length - 2);
                }
            }
            return result;
        }

    }

    /// <summary>
    /// A flat record of one task's settings, plus the matching event port and the PeriodicTask1
    /// flag, handed from the reader to the analyzer.
    /// </summary>
    internal class TaskConfigurationData
    {
        public String Name { get; set; }
        public String Id { get; set; }
        public int NumberOfAcceptedOverruns { get; set; }
        public String DataAcquisitionRasterName { get; set; }
        public bool EnableRealTimeTesting { get; set; }
        public int TaskPriority { get; set; }
        public int RelativeTaskPriority { get; set; }
        public String SchedulingPolicy { get; set; }
        public String TaskName { get; set; }
        public String TaskSourceGroupId { get; set; }
        public String TaskTriggerInformation { get; set; }
        public String TaskFunctionalityInformation { get; set; }
        public String Type { get; set; }
        public bool Registered { get; set; }
        public double Period { get; set; }
        public double Offset { get; set; }
        public bool PeriodicTask1Exists { get; set; }
        public ITriggerEventPort EventPort { get; set; }

        /// <summary>
        /// Both checks are case-sensitive exact comparisons; a null Type makes IsPeriodic and
        /// IsAsynchronous false.
        /// </summary>
        public bool IsPeriodic => "periodic".Equals(Type);

        public bool IsAsynchronous => "asynchronous".Equals(Type);
    }
}
