/*
 * Holds any event provider object so a task reference can point at it.
 */
namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	class EventRef
	{
		public object Provider { get; private set; }

		public EventRef( object provider )
		{
			Provider = provider;
		}
	}
}
