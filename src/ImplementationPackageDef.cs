using System.Collections.Generic;
using torneTec.HostCoreServer.ModelSupport;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	/// <summary>
	/// Represents the implementation pacakge.
	/// </summary>
	class ImplementationPackageDef
	{
		/// <summary>
		/// An id which is generate by HCS. Be careful, when
		/// the exported data was imported by HCS, they mustn't
		/// match as the user can change the id inside HCS
		/// to generate more then one component descriptions.
		/// </summary>
		[ExportProperty]
		public string Id { get; set; }

		/// <summary>
		/// Name of the model. Use the directory name without
		/// the prefix.
		/// </summary>
		[ExportProperty( true )]
		public string Name { get; set; }

		/// <summary>
		/// Specifies the ComponentType. Normally it is "Model".
		/// </summary>
		[ExportProperty]
		public string ComponentType { get; set; }

		/// <summary>
		/// The path of the model.
		/// </summary>
		[ExportProperty]
		public string ExternalSourceUrl { get; set; }

		/// <summary>
		/// Specifies if the description got recreated by HCS.
		/// </summary>
		[ExportProperty]
		public string IsRecreatable { get; set; }

		/// <summary>
		/// Contains additionaly Simulink specific details.
		/// Can be null, if the model is a real time implementation (Softcore).
		/// </summary>
		public SimulinkModelDef SimulinkModel { get; set; }

		/// <summary>
		/// The list of provided events.
		/// Normally empty in a Simulink model.
		/// </summary>
		public List<EventDef> ProvidedEvents { get; private set; }

		/// <summary>
		/// The list of provided component functions.
		/// Normally empty in a Simulink model.
		/// </summary>
		public List<ComponentFunctionDef> ProvidedComponentFunctions { get; private set; }

		/// <summary>
		/// The list of provided tasks. In Simulink this is
		/// normally empty.
		/// </summary>
		public List<TaskDef> ProvidedTasks { get; private set; }

		/// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		public ImplementationPackageDef()
		{
			// The parameterless constructor leaves Name, Id and SimulinkModel null; the caller
			// sets them.
			this.ProvidedEvents = new List<EventDef>();
			this.ProvidedComponentFunctions = new List<ComponentFunctionDef>();
			this.ProvidedTasks = new List<TaskDef>();
		}
        
        /// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		/// <param name="model">The model node.</param>
		public ImplementationPackageDef( torneTec.HostCoreServer.ModelSupport.Model model )
        {
            // The model must be a Subsystem, otherwise the cast throws.
            Name = ((Subsystem)model).Name;
            Id = TaskConfigurationAnalizer.GetPropertyValue( model, "ModelId" );
            ComponentType = "Model";
            // Example: a model named "Ctrl" gives "Components\Ctrl".
            ExternalSourceUrl = "Components\\" + ((Subsystem)model).Name;
            IsRecreatable = "False";
            // Model-based packages always get Simulink details, so SimulinkModel is never null on
            // this path.
            this.SimulinkModel = new SimulinkModelDef()
            {
                ExternalSourceRelativeUrl = model.RelativeModelPath,
                ExternalSourceUrl = model.ReferencedModel,
                InitializationCommand = TaskConfigurationAnalizer.GetPropertyValue( model, "ModelInitializationCommand" ),
                SkipModelCodeGeneration = "False"
            };
            this.ProvidedEvents = new List<EventDef>();
            this.ProvidedComponentFunctions = new List<ComponentFunctionDef>();
            this.ProvidedTasks = new List<TaskDef>();
        }
	}
}
