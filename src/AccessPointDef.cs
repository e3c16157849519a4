/*
 * Describes one task access point for export, identified by its code function name, with a header
 * file and a numeric type.
 */
namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class AccessPointDef
    {
        [ExportProperty( true )]
        public string CodeFunctionName { get; set; }
        
        [ExportProperty]
        public string HeaderFileName { get; set; }
        
        [ExportProperty]
        public int AccessPointType { get; set; }
    }
}
