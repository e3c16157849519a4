/*
 * Defines exported events: a base class fixes the event kind at construction, a software event
 * gets a fixed name and id, and a system timer event carries a period and an offset. Each subclass
 * keeps its own static counter, which callers advance with GetNextNumber and rewind with
 * ResetNumber.
 */
using torneTec.HostCoreServer.ModelSupport;
namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	class EventDef
	{
		protected readonly EventDefType eventType;

		protected EventDef( EventDefType type )
		{
			eventType = type;
		}

		public EventDefType EventType
		{
			get { return eventType; }
		}
	}

	class SoftwareEventDef : EventDef
	{
		[ExportProperty( true )]
		public string Id { get; set; }

		[ExportProperty]
		public string Name { get; set; }

		static int lastNumber = 0;
		public SoftwareEventDef()
			: base( EventDefType.SoftwareEvent )
		{
			Name = "Software Event";
			Id = "SoftwareEvent";
		}

		/// <summary>
		/// Increments before returning, so the first call after a reset returns 1, then 2, and so
		/// on.
		/// </summary>
		public static int GetNextNumber()
		{
			return lastNumber += 1;
		}
        
        public static void ResetNumber()
        {
            lastNumber = 0;
        }
	}

	class SystemTimerEventDef : EventDef
	{
		[ExportProperty( true )]
		public string Id { get; set; }

		[ExportProperty]
		public string Name { get; set; }

		[ExportProperty]
		public double Period { get; set; }

		[ExportProperty]
		public double Offset { get; set; }

		static int lastNumber = 0;
		/// <summary>
		/// Id and Name are left null here, so callers must set them before export.
		/// </summary>
		public SystemTimerEventDef()
			: base( EventDefType.SystemTimerEvent )
		{
		}

		public static int GetNextNumber()
		{
			return lastNumber += 1;
		}
        
        public static void ResetNumber()
        {
            lastNumber = 0;
        }
	}
}
