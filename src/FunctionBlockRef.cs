/*
 * Pairs an IO function block with the component functions, events, tasks and task groups it
 * provides. Each starts as an empty list that callers fill. All four lists and the block reference
 * are set only in the constructor.
 */
using System.Collections.Generic;
using torneTec.HostCoreServer.IOFunctionLibrary;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class FunctionBlockRef
    {
        public FunctionBlock ReferencedBlock { get; private set; }
        public IList<ComponentFunctionDef> ProvidedComponentFunctions { get; private set; }
        public IList<EventDef> ProvidedEvents { get; private set; }
        public IList<TaskDef> ProvidedTasks { get; private set; }
        public IList<TaskGroupDef> ProvidedTaskGroups { get; private set; }

        public FunctionBlockRef( FunctionBlock referencedBlock )
        {
            ReferencedBlock = referencedBlock;
			ProvidedComponentFunctions = new List<ComponentFunctionDef>();
            ProvidedEvents = new List<EventDef>();
            ProvidedTasks = new List<TaskDef>();
            ProvidedTaskGroups = new List<TaskGroupDef>();
        }
    }
}
