/*
 * Builds an exported reference to a task definition. The name, id and lock modes are copied once
 * at construction, so later reassignments on the TaskDef do not show up here.
 */
using System;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	class TaskRef
	{
        [ExportProperty( true )]
		public string Name { get; private set; }
        [ExportProperty]
        public string Id { get; private set; }
        [ExportProperty]
        public string ComponentType { get; private set; }
        [ExportProperty]
        public string LockModes { get; private set; }

		public TaskDef Provider { get; private set; }

		public EventRef AssignedEventRef { get; set; }

		public ComponentFunctionRef AssignedComponentFunctionRef { get; set; }

		public TaskRef( TaskDef provider )
		{
			Provider = provider;
            Name = provider.Name;
            Id = provider.Id;
            // Takes the enum name and turns underscores into spaces, so User_default becomes "User
            // default".
            ComponentType = provider.SourceMode.ToString().Replace( '_', ' ' );
            LockModes = provider.LockModes;
			// The event and component function references stay null when the task has nothing
			// assigned.
			if( provider.AssignedEvent != null )
			{
				AssignedEventRef = new EventRef( provider.AssignedEvent );
			}

			if( provider.AssignedComponentFunction != null )
			{
				AssignedComponentFunctionRef = new ComponentFunctionRef( provider.AssignedComponentFunction );
			}
		}
	}
}
