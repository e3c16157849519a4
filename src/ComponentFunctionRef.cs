/*
 * Wraps a component function definition so a task reference can point at it.
 */
namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	class ComponentFunctionRef
	{
		public ComponentFunctionDef Provider { get; private set; }

		public ComponentFunctionRef( ComponentFunctionDef provider )
		{
			Provider = provider;
		}
	}
}
