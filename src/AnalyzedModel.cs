using torneTec.HostCoreServer.ModelSupport;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Describes the model hierarchy.
    /// </summary>
    internal class AnalizedConfiguration
    {
		/// <summary>
		/// Information on the structure of the model.
		/// </summary>
		public AnalizedModel Model { get; private set; }

        /// <summary>
        /// Information about the application process and its relation to the model elements.
        /// </summary>
        public ApplicationProcessDef ApplicationProcess { get; private set; }

        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        /// <param name="model">Model from which the collected information is derived.</param>
        public AnalizedConfiguration(torneTec.HostCoreServer.ModelSupport.Model model)
		{
			// Model is built first because the application process initializer reads
			// Model.ImplementationPackage; reversing the two lines would leave ReferencedComponent
			// null.
			Model = new AnalizedModel(model);
            // The process gets its own package of user defined elements, while ReferencedComponent
            // points at the model's package, so the two are distinct objects.
            ApplicationProcess = new ApplicationProcessDef(model) { ReferencedComponent = this.Model.ImplementationPackage };
        }

    }

    /// <summary>
    /// Contains the model structurue.
    /// </summary>
    class AnalizedModel
    {
		/// <summary>
		/// Contains the model structurue.
		/// </summary>
		public ImplementationPackageDef ImplementationPackage { get; private set; }

		/// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		/// <param name="model">Model from which the collected information is derived.</param>
		public AnalizedModel(torneTec.HostCoreServer.ModelSupport.Model model)
		{
			// The model node is cast to Subsystem inside this constructor, so a model that is not
			// a Subsystem throws here.
			ImplementationPackage = new ImplementationPackageDef(model);
		}
    }
}
