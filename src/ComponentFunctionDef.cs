using System;
using System.Linq;
using torneTec.HostCoreServer.ModelSupport;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	/// <summary>
	/// Defines the defaults for a component function of a component.
	/// </summary>
	class ComponentFunctionDef
	{
		/// <summary>
		/// Id of the component function. 
		/// </summary>
		[ExportProperty]
		public string Id { get; set; }

		/// <summary>
		/// Name of the component function.
		/// </summary>
		[ExportProperty( true )]
		public string Name { get; set; }

		/// <summary>
		/// General Description of the component function.
		/// This must not have the specific timing descriptions.
		/// Timing description will be added in other properties.
		/// </summary>
		[ExportProperty]
		public string Description { get; set; }

		/// <summary>
		/// Specifies if a component function is the master of
		/// the simulation time.
		/// </summary>
		[ExportProperty]
		public bool IsSimulationTimeProvider { get; set; }

		/// <summary>
		/// Specifies the type of component function.
		/// </summary>
		[ExportProperty]
		public string ComponentFunctionType { get; set; }

		/// <summary>
		/// Specifies the priority restrictions.
		/// </summary>
		public PriorityRestrictionDef PriorityRestriction { get; set; }

		/// <summary>
		/// Specifies the CycleTimeRestrictions.
		/// If no restriction is described no element is created.
		/// </summary>
		public CycleTimeRestrictionDef CycleTimeRestriction { get; set; }


        /// <summary>
        /// Sets the properties using the available task configurations.
        /// </summary>
        /// <param name="tcData"></param>
        public ComponentFunctionDef( TaskConfigurationData tcData )
        {
            // tcData.Id must not be null, because the next lines call ToLower on it.
            Id = tcData.Id;
            Name = tcData.Name;
            Description = tcData.TaskFunctionalityInformation;
            // Only the task whose Id is "periodictask0", ignoring case, is marked as the
            // simulation time provider.
            IsSimulationTimeProvider = tcData.Id.ToLower().Equals( "periodictask0" );
            ComponentFunctionType = "7";
            // Uses the relative priority, not the absolute TaskPriority that TaskDef copies.
            PriorityRestriction = new PriorityRestrictionDef() { Priority = tcData.RelativeTaskPriority };
            // Non-periodic tasks leave CycleTimeRestriction null, so no restriction element is
            // produced.
            if( tcData.IsPeriodic )
            {
                CycleTimeRestriction = new CycleTimeRestrictionDef() { Period = parsePeriodValue( tcData.TaskTriggerInformation ) };
            }
        }

		/// <summary>
		/// A static counter shared by all component functions; the first GetNextNumber after a
		/// reset returns 1.
		/// </summary>
		static int lastNumber = 0;

		/// <summary>
		/// Resets the number to 0.
		/// </summary>
        public static void ResetNumber()
        {
            lastNumber = 0;
        }

		/// <summary>
		/// Raises the actual number by one.
		/// </summary>
		public static int GetNextNumber()
		{
			return lastNumber += 1;
		}

        /// <summary>
        /// Parses the description of the period using the used culture.
        /// </summary>
        /// <param name="description">Description, may be null or empty or only "Timer" but with ":".</param>
        /// <returns>Returns the period if it could be extracted else 0.</returns>
        private double parsePeriodValue( string description )
        {
            double period;

            // Example: "Timer: 0.001" yields 0.001. The text must start with "Timer" and contain a
            // colon, otherwise the result is 0.
            if( !string.IsNullOrEmpty( description ) && description.StartsWith( "Timer" ) && description.Contains( ':' ) )
            {
                int ind = description.IndexOf(':');
                // A colon in the last position leaves nothing to parse, so 0 is returned.
                if( ind < description.Length -1 )
                {
                    string periodString = description.Substring( ind + 1 ).Trim();
                    // Parsing uses the exporter's culture, so the decimal separator must match
                    // that culture or the result is 0.
                    if( Double.TryParse( periodString, System.Globalization.NumberStyles.Float, ApplicationDataExporter.UsedCulture, out period ) == true )
                    {
                        return period;
                    }
                }
            }

            return 0.0d;
        }
	}

	/// <summary>
	/// Defines the priority restriction of a task.
	/// </summary>
	class PriorityRestrictionDef
	{
		/// <summary>
		/// The priority of the task.
		/// </summary>
		[ExportProperty]
		public int Priority { get; set; }
	}

	/// <summary>
	/// Defines the period of a period task.
	/// </summary>
	class CycleTimeRestrictionDef
	{
		/// <summary>
		/// Defines the period which the clock of the task
		/// has but only in seconds.
		/// </summary>
		[ExportProperty]
		public double Period { get; set; }
	}
}
