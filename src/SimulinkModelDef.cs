namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	/// <summary>
	/// Defines the data of a simulink model.
	/// </summary>
	class SimulinkModelDef
	{
		/// <summary>
		/// The model path. Can be the same path as the
		/// property ExternalSource of the implementation description.
		/// </summary>
		[ExportProperty]
		public string ExternalSourceUrl { get; set; }

		/// <summary>
		/// The relative model path.
		/// </summary>
		[ExportProperty]
		public string ExternalSourceRelativeUrl { get; set; }

		/// <summary>
		/// The matlab model initialization command.
		/// </summary>
		[ExportProperty]
		public string InitializationCommand { get; set; }

		/// <summary>
		/// Specifies if the code generation for this model
		/// can be skipped.
		/// </summary>
		[ExportProperty]
		public string SkipModelCodeGeneration { get; set; }
	}
}
