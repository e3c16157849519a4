/*
 * Checks the task side of the shared sample export: the controller package's events, runnable
 * functions with their restrictions, tasks with configuration and access points, then the
 * application's options and processes with their task references. A variant drops the first
 * periodic task from the configuration. Two theories call exporter types directly:
 * ComponentFunctionDef to read a period from trigger text, and the private ExtractStringInBrackets
 * through reflection.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using torneTec.ConfigurationDesk.ApplicationDataExporter;
using Xunit;
using static ApplicationDataExporter.Tests.ModelSample;

namespace ApplicationDataExporter.Tests
{
    public class TaskTests
    {
        [Fact]
        public void ExportsTasksOptionsAndApplicationProcesses()
        {
            var ctrl = Entity(Root, "ImplementationPackage", "CtrlModel");
            var events = Rel(ctrl, "ToProvidedEvents").ToArray();
            // The expected order is the export's, not a sorted one: task 3 comes before task 2.
            Assert.Equal(new[] { "SWEvent3[PeriodicTask3]", "SWEvent2[PeriodicTask2]", "SWEvent_SwTrigger", "SWEvent_Grouped Task" }, Ids(events));
            var functions = Rel(ctrl, "ToProvidedComponentFunctions").ToArray();
            Assert.Equal(new[] { "Runnable Function 3 [Periodic Task 3]", "Runnable Function 1 [Periodic Task 1]", "Runnable Function 2 [Periodic Task 2]", "TimerIsr", "SwTrigger", "Grouped Task" }, Names(functions));
            // functions[1] belongs to Periodic Task 1; its five values are compared by position.
            Assert.Equal("RunnableFunction1[PeriodicTask1]|Runnable Function 1 [Periodic Task 1]|Base rate|True|7", Props(functions[1]));
            Assert.Equal(new[] { "TaskPriorityRestriction|1", "CycleTimeRestriction|0.001" }, Rel(functions[1], "ToRestrictions").Select(Typed));
            // functions[3], TimerIsr, carries a priority restriction only, without a cycle time.
            Assert.Equal(new[] { "TaskPriorityRestriction|4" }, Rel(functions[3], "ToRestrictions").Select(Typed));
            // The grouped task is written once although the group lists PeriodicTask1 too.
            var tasks = Rel(ctrl, "ToProvidedTasks").ToArray();
            // PeriodicTask1 and Task_TimerIsr are missing here; they are provided by the process's
            // UserDefined Elements component instead.
            Assert.Equal(new[] { "PeriodicTask3", "PeriodicTask2", "Task_SwTrigger", "Task_Grouped Task" }, Ids(tasks));
            Assert.Equal("Raster 10ms|False|2|30|FIFO", Props(Rel(tasks[0], "ToAssignedTaskConfiguration").Single()));
            // Events come before functions in the concatenation, so task 3 must reference event 3
            // and then function 3.
            Assert.Equal(new[] { Id(events[0]), Id(functions[0]) }, Refs(Rel(tasks[0], "ToAssignedEvents").Concat(Rel(tasks[0], "ToAssignedComponentFunctions"))));
            Assert.Equal(new[] { "RtosAlTask_Grouped_Task_TaskEntry|rtosal_taskap.h|1", "RtosAlTask_Grouped_Task_TaskExit|rtosal_taskap.h|2" }, Rel(tasks[3], "ToAccessPoints").Select(Props));

            var application = Rel(Root, "ExecutableApplications").Single();
            Assert.Equal("Running|True|Build|False", Props(Rel(application, "ToRealTimeApplicationOptions").Single()));
            var options = Rel(application, "ToApplicationProcessOptions").ToArray();
            Assert.Equal(new[] { "Debug|DEBUG|O0|True", "Release|NDEBUG|O2|False" }, options.Select(Props));

            var processes = Rel(application, "ToApplicationProcesses").ToArray();
            Assert.Equal(new[] { "CtrlModel", "PlantModel" }, Names(processes));
            var process = processes[0];
            var components = Rel(process, "ToAssignedExecutableApplicationComponents").ToArray();
            Assert.Equal("UserDefined Elements", Prop(components[0], "Name"));
            var timers = Rel(components[0], "ToProvidedEvents").ToArray();
            Assert.Equal(new[] { "TimerEventPeriodicTask1|Timer Event [Periodic Task 1]|0.001|0", "TimerEventTimerIsr|Timer Event [TimerIsr]|0.002|0.0005" }, timers.Select(Props));
            var userTasks = Rel(components[0], "ToProvidedTasks").ToArray();
            // These are the tasks left out of the package's own list above.
            Assert.Equal(new[] { "PeriodicTask1", "Task_TimerIsr" }, Ids(userTasks));

            var flexRayTasks = Rel(components[1], "ToProvidedTasks").ToArray();
            Assert.Equal(new[] { "FlexRay_Synchronization task_T3", "FlexRay_ApplTask1" }, Ids(flexRayTasks));
            // Compared as one positional string; the values are taken as they stand.
            Assert.Equal("0.00010.0002|0.00080.0009|0.0001|0|2|63|True|False|FlexRay_ApplTask1|ApplTask1|3|0", Props(flexRayTasks[1]));
            var group = Rel(components[1], "ToProvidedTaskGroups").Single();
            Assert.Equal("TaskGroup|TT_Main|TT_Main", Typed(group));
            Assert.Equal(new[] { Id(flexRayTasks[1]) }, Refs(Rel(group, "ToContainedTasks")));

            Assert.Equal(new[] { Id(ctrl) }, Refs(Rel(process, "ToReferencedComponents")));
            var taskRefs = Rel(process, "ToAssignedTaskRefs").ToArray();
            // ComponentType tells model tasks from user default ones, and the references
            // interleave both kinds in this order.
            Assert.Equal(new[] { "PeriodicTask3|Model", "PeriodicTask1|User default", "PeriodicTask2|Model", "Task_TimerIsr|User default", "Task_SwTrigger|Model", "Task_Grouped Task|Model" },
                taskRefs.Select(t => Prop(t, "Id") + "|" + Prop(t, "ComponentType")));
            var referenced = new[] { "ToProviders", "ToAssignedEventRefs", "ToAssignedComponentFunctionRefs" };
            // The order of the referenced array fixes the order of the concatenation: provider
            // task, then timer event, then function, here for PeriodicTask1.
            Assert.Equal(new[] { Id(userTasks[0]), Id(timers[0]), Id(functions[1]) }, referenced.SelectMany(r => Refs(Rel(taskRefs[1], r))));
            // The same three references for Task_TimerIsr, with the second timer and function.
            Assert.Equal(new[] { Id(userTasks[1]), Id(timers[1]), Id(functions[3]) }, referenced.SelectMany(r => Refs(Rel(taskRefs[3], r))));
            // Every option is referenced, in the order of the application's options.
            Assert.Equal(options.Select(Id), Refs(Rel(process, "ToAssignedApplicationProcessOptions")));

            Assert.Equal(new[] { Id(Entity(Root, "ImplementationPackage", "PlantModel")) }, Refs(Rel(processes[1], "ToReferencedComponents")));
            // The plant model's task has the same id as the controller's timer task and gets the timer event of its own model.
            var plantTimer = Rel(Rel(processes[1], "ToAssignedExecutableApplicationComponents").Single(), "ToProvidedEvents").Single();
            Assert.Equal("TimerEventPlantTimerIsr|Timer Event [PlantTimerIsr]|0.04|0.007", Props(plantTimer));
        }

        [Fact]
        public void WithoutPeriodicTask1ThePeriodicTasksKeepTheirNumber()
        {
            // Removes the task and every element pointing to it; the Remove extension copies the
            // sequence first, so removing while querying descendants is allowed.
            var changed = ExportChanged("Configuration.xml", document =>
                document.Descendants().Where(e => (string)e.Attribute("key") == "taskPeriodic1" || (string)e.Attribute("to") == "taskPeriodic1").Remove());

            var ctrl = Entity(changed, "ImplementationPackage", "CtrlModel");
            Assert.Equal(new[] { "PeriodicTask2", "Task_SwTrigger", "Task_Grouped Task" }, Ids(Rel(ctrl, "ToProvidedTasks")));
            // Runnable Function 1 is still exported without its task, now after Runnable Function
            // 2.
            Assert.Equal(new[] { "Runnable Function 2 [Periodic Task 2]", "Runnable Function 1 [Periodic Task 1]" }, Names(Rel(ctrl, "ToProvidedComponentFunctions").Take(2)));
        }

        [Theory]
        [InlineData("Timer: 0.001", 0.001)]
        [InlineData("Timer: 0,001", 0.0)]
        [InlineData("Timer:", 0.0)]
        [InlineData("Event: 0.001", 0.0)]
        [InlineData("Timer: fast", 0.0)]
        [InlineData(null, 0.0)]
        public void ThePeriodIsReadFromTimerTriggerInformation(string trigger, double period)
        {
            // Only the trigger text varies: a period is expected only after "Timer:" with a number
            // using a period as decimal point; a comma, no number, another prefix, a word or null
            // give 0.
            var function = new ComponentFunctionDef(new TaskConfigurationData { Id = "PeriodicTask2", Type = "periodic", TaskTriggerInformation = trigger });

            Assert.Equal(period, function.CycleTimeRestriction.Period);
        }

        [Theory]
        [InlineData("[Lead] Task", "[Lead] Task")]
        [InlineData("Task []", "Task []")]
        public void WithoutTextInClosingBracketsTheNameIsKept(string taskName, string expected)
        {
            // Found by name; if it were renamed GetMethod would return null and Invoke would
            // throw.
            var extract = typeof(TaskConfigurationExport).GetMethod("ExtractStringInBrackets", BindingFlags.NonPublic | BindingFlags.Instance);

            // GetUninitializedObject gives an instance whose constructor never ran; the data
            // expects text in brackets not at the end, or empty closing brackets, to leave the
            // name unchanged.
            Assert.Equal(expected, extract.Invoke(FormatterServices.GetUninitializedObject(typeof(TaskConfigurationExport)), new object[] { taskName }));
        }
    }
}
