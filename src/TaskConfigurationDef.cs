/*
 * Carries the exported per-task configuration: acquisition raster name, real-time testing flag,
 * accepted overrun count, priority and scheduling policy. None of these properties is marked as
 * identifying.
 */
namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class TaskConfigurationDef
    {
        [ExportProperty]
        public string DataAcquisitionRasterName { get; set; }
        
        [ExportProperty]
        public bool IsRealTimeTestingEnabled { get; set; }
        
        [ExportProperty]
        public int NumberOfAcceptedOverruns { get; set; }
        
        [ExportProperty]
        public int Priority { get; set; }
        
        [ExportProperty]
        public string SchedulingPolicy { get; set; }
    }
}
