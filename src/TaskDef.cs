using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.ModelSupport;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Contains all necessary data to export a Task element.
    /// </summary>
    class TaskDef
    {
        /// <summary>
        /// The identifying property; the data constructor builds it as "Task_" plus tcData.Name.
        /// </summary>
        [ExportProperty( true )]
        public string Id { get; set; }

		/// <summary>
		/// Name for the task.
		/// </summary>
        [ExportProperty]
        public string Name { get; set; }

		/// <summary>
		/// Defines the slots where a task can run in
		/// a multi processor application.
		/// Can be empty, must be empty for not multi processor
		/// applications.
		/// </summary>
        [ExportProperty]
        public string LockModes { get; set; }

		/// <summary>
		/// Used for OS tasks. In the HCS default handling
		/// cannot be set and is always 0.
		/// </summary>
        [ExportProperty]
        public string OS { get; set; }

		/// <summary>
		/// Contains the task configuration for the task
		/// but only some members are really filled and used.
		/// The data is not recalculated in the data exchange program.
		/// </summary>
        public TaskConfigurationDef TaskConfiguration { get; private set; }

		/// <summary>
		/// The event which the task does use.
		/// </summary>
        public EventDef AssignedEvent { get; set; }

		/// <summary>
		/// The component function this task has used.
		/// </summary>
        public ComponentFunctionDef AssignedComponentFunction { get; set; }

        /// <summary>
		/// HCS sets this by default to TaskDefSourceMode.User_default and so 
		/// will also this software set this values (of component functions and
		/// events) to Software influence.
        /// </summary>
		public TaskDefSourceMode SourceMode { get; set; }

		/// <summary>
		/// All access points this task has.
		/// </summary>
        public List<AccessPointDef> AccessPoints { get; private set; }

		/// <summary>
		/// The actual entity type name. 
		/// When a flex ray task is transmitted all flex ray specific data must be filled
		/// in the fields of FlexRayTask.
		/// </summary>
        public string EntityTypeName { get; protected set; }

        /// <summary>
        /// Constructs the task with minimal data.
        /// </summary>
        /// <param name="sourceMode">Source mode for this task.</param>
        public TaskDef( TaskDefSourceMode sourceMode )
        {
            // The minimal constructor leaves Id, Name, LockModes and OS null; CreateAccessPoints
            // needs Id to be set first.
            this.EntityTypeName = "Task";
            this.TaskConfiguration = new TaskConfigurationDef();
            this.SourceMode = sourceMode;
            this.AccessPoints = new List<AccessPointDef>();
        }

        /// <summary>
        /// Initializes the TaskDef object with all known data.
        /// </summary>
        /// <param name="tcData">The configuration data for this task.</param>
        /// <param name="sourceMode">The source mode of this task.</param>
        public TaskDef( TaskConfigurationData tcData, TaskDefSourceMode sourceMode )
        {
            this.EntityTypeName = "Task";
            this.SourceMode = sourceMode;
            this.AccessPoints = new List<AccessPointDef>();

            // Id comes from tcData.Name while Name comes from TaskName, so the two can differ.
            this.Id = string.Format( "Task_{0}", tcData.Name );
            Name = tcData.TaskName;
            // Fixed at "0" for lock modes and OS, as the property comments require for non multi
            // processor setups.
            LockModes = "0";
            OS = "0";
            this.TaskConfiguration = new TaskConfigurationDef()
            {
                DataAcquisitionRasterName = tcData.DataAcquisitionRasterName,
                IsRealTimeTestingEnabled = tcData.EnableRealTimeTesting,
                NumberOfAcceptedOverruns = tcData.NumberOfAcceptedOverruns,
                Priority = tcData.TaskPriority,
                SchedulingPolicy = tcData.SchedulingPolicy
            };
        }

		/// <summary>
		/// Raises the actual number by one.
		/// </summary>
		public static int GetNextNumber()
		{
			// Pre-increments the static counter shared by all tasks; the first call after
			// ResetNumber returns 1.
			return lastNumber += 1;
		}

		static int lastNumber = 0;

		public static void ResetNumber()
		{
		    lastNumber = 0;
		}

        /// <summary>
        /// Adds the entry access point (type 1) and the exit access point (type 2) only where they
        /// are missing, so repeated calls add no duplicates.
        /// </summary>
        public void CreateAccessPoints()
        {
            string headerFileName = "rtosal_taskap.h";
            // Spaces in the Id become underscores so the names are usable as function names.
            // Example: "Task_My Task" gives "RtosAlTask_My_Task_TaskEntry".
            string functionNameId = this.Id.Replace( " ", "_" );
            if( !this.AccessPoints.Any( ap => ap.AccessPointType == (int)AccessPointType.Entry ) )
            {
                AccessPointDef apEntry = new AccessPointDef()
                {
                    AccessPointType = (int)AccessPointType.Entry,
                    CodeFunctionName = string.Format( "RtosAl{0}_TaskEntry", functionNameId ),
                    HeaderFileName = headerFileName
                };
                this.AccessPoints.Add( apEntry );
            }
            if( !this.AccessPoints.Any( ap => ap.AccessPointType == (int)AccessPointType.Exit ) )
            {
                AccessPointDef apExit = new AccessPointDef()
                {
                    AccessPointType = (int)AccessPointType.Exit,
                    CodeFunctionName = string.Format( "RtosAl{0}_TaskExit", functionNameId ),
                    HeaderFileName = headerFileName
                };
                this.AccessPoints.Add( apExit );
            }
        }
    }
}
