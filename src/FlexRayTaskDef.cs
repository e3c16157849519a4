using System.Collections.Generic;
using torneTec.HostCoreServer.ModelSupport;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	/// <summary>
	/// Specifies additonal data of a flex ray task.
	/// </summary>
    class FlexRayTaskDef : TaskDef
    {
		/// <summary>
		/// List of offsets to the task starting times.
		/// </summary>
        [ExportProperty]
        public IEnumerable<string> Offset { get; set; }
        
		/// <summary>
		/// List of deadlines of task executions.
		/// </summary>
        [ExportProperty]
        public IEnumerable<string> Deadline { get; set; }
        
		/// <summary>
		/// Worst case execution time of the task.
		/// </summary>
        [ExportProperty]
        public string WorstCaseExecutionTime { get; set; }
        
		/// <summary>
		/// In which base cycle does the task start its execution.
		/// </summary>
        [ExportProperty]
        public string BaseCycle { get; set; }
        
		/// <summary>
		/// Repeation for the next executions.
		/// </summary>
        [ExportProperty]
        public string CycleRepetition { get; set; }
        
		/// <summary>
		/// Offset to the stop time of the task execution.
		/// </summary>
        [ExportProperty]
        public string EndCycle { get; set; }
        
		/// <summary>
		/// Specifies if the flex ray task is part of the application.
		/// </summary>
        [ExportProperty]
        public string IsApplicationTask { get; set; }
        
		/// <summary>
		/// Specifies if the task is synchronisation tasks.
		/// Not allowed to write to true.
		/// </summary>
        [ExportProperty]
        public string IsSync { get; set; }

        /// <summary>
        /// FlexRay tasks always use the User_default source mode; the FlexRay fields stay null
        /// until the caller assigns them.
        /// </summary>
        public FlexRayTaskDef( TaskConfigurationData tcData )
            : base( tcData, TaskDefSourceMode.User_default )
        {
            // Overrides the entity type set by the base constructor, so this line must run after
            // the base constructor.
            this.EntityTypeName= "FlexRayTask";
        }
    }
}
