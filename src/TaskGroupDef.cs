/*
 * Names a group of tasks, using the given name as both the identifying Name and the Id, and starts
 * with an empty task list.
 */
using System.Collections.Generic;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	class TaskGroupDef
	{
		[ExportProperty( true )]
		public string Name { get; private set; }

		[ExportProperty]
		public string Id { get; private set; }

		public IList<TaskDef> ContainedTasks { get; private set; }

		public TaskGroupDef( string name )
		{
			Name = name;
			Id = name;
			ContainedTasks = new List<TaskDef>();
		}
	}
}
