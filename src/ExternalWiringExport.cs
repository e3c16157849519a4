/*
 * Writes the external cable harness into the shared ExportData as a relation of physical
 * electrical links. Each link references its pin groups, and each pin group references its pins.
 * The static Export builds an instance that fetches the device topology and hardware configuration
 * components once, then walks every connection, pin group and pin. Output is nested
 * StartRelation/StartEntity calls closed by EndEntity/EndRelation in reverse order, so every start
 * needs its matching end. Pins already known to the export are written only as identifying
 * references, and a pin that StartEntity reports as new throws instead.
 */
using System;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.DeviceTopology;
using torneTec.HostCoreServer.SystemConfiguration;
using torneTec.HostCoreServer.SystemConfiguration.Consistency;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class ExternalWiringExport
    {
        private readonly ExportData exportData;
        private readonly DeviceTopology deviceTopologyComponent;
        private readonly IHwConfigurationComponent hardwareTopologyComponent;

        private ExternalWiringExport( ExportData exportData )
        {
            this.exportData = exportData;

            // Either component may come back null; DoExport checks both before writing anything.
            deviceTopologyComponent = (DeviceTopology)exportData.SystemConfiguration.GetComponent( ComponentType.DeviceTopology );
            hardwareTopologyComponent = (IHwConfigurationComponent)exportData.SystemConfiguration.GetComponent( ComponentType.HwConfiguration );
        }

        public static void Export( ExportData exportData )
        {
            ExternalWiringExport exporter = new ExternalWiringExport( exportData );
            exporter.DoExport();
        }

        private void DoExport()
        {
            torneTec.HostCoreServer.ExternalWiring.ITopology externalCableHarnessComponent = (torneTec.HostCoreServer.ExternalWiring.ITopology)exportData.SystemConfiguration.GetComponent( ComponentType.ExternalWiring );

            // Returns without writing even an empty relation when a component is missing or there
            // are no connections.
            if( ( externalCableHarnessComponent == null ) ||
                ( externalCableHarnessComponent.Connections.Count == 0 ) ||
                ( deviceTopologyComponent == null ) ||
                ( hardwareTopologyComponent == null ) )
            {
                return;
            }

            // Stays open across all connections and is closed once after the loop.
            exportData.StartRelation( XmlNames.ExchangeRelationNamePhysicalElectricalLinks );

            foreach( torneTec.HostCoreServer.ExternalWiring.IConnection connection in externalCableHarnessComponent.Connections )
            {
                AddConnection( connection );
            }

            exportData.EndRelation();
        }

        private void AddConnection( torneTec.HostCoreServer.ExternalWiring.IConnection connection )
        {
            // A false result is treated as a duplicate; that path only prints a warning and writes
            // no pin groups.
            if( exportData.StartEntity( XmlNames.ExchangeEntityTypePhysicalElectricalLink, connection, ExportLevel.All ) )
            {
                exportData.StartRelation( XmlNames.ExchangeRelationNameToReferencedElements, true );

                // 
                // Add both pin groups
                //
                foreach( INodeSet pinGroup in connection.Ports )
                {
                    AddPinGroup( pinGroup );
                }

                exportData.EndRelation();
            }
            else
            {
                // Multiple links found with same name
                // Our implementation export can create duplicate IDs if two links have the same face/hole 
                // pair, for example, because IDs are based on pairs of pin group IDs.
                Console.Error.WriteLine( "Warning: Duplicate export of Connection in external cable harness" );
            }

            // Called on both branches, matching the StartEntity call above whatever it returned.
            exportData.EndEntity( connection );
        }

        private void AddPinGroup( INodeSet pinGroup )
        {
            // Same duplicate handling as for connections: on false, only the warning is written
            // and the pins are skipped.
            if( exportData.StartEntity( XmlNames.ExchangeEntityTypePinGroup, pinGroup, ExportLevel.All ) )
            {
                exportData.StartRelation( XmlNames.ExchangeRelationNameToReferencedElements, true );

                //
                // Add pins contained in pin group
                //
                foreach( INode pin in pinGroup )
                {
                    AddPin( pin, pinGroup );
                }

                exportData.EndRelation();
            }
            else
            {
                // Multiple links in external cable harness found with same name
                // Our implementation export can create duplicate IDs if two links have the same face/hole 
                // pair, for example, because IDs are based on pairs of pin group IDs.
                Console.Error.WriteLine( "Warning: Duplicate export of PinGroup in external cable harness" );
            }

            exportData.EndEntity( pinGroup );
        }

        private void AddPin( INode pin, INodeSet pinGroup )
        {
            // A pin's parent bucket decides its kind: component connector pins become device pins,
            // device connector pins become connector pins, and any other parent throws.
            IBucket componentConnectorBucket = exportData.SystemConfiguration.ConsistencyInspector.GetBucket( BucketType.ComponentConnectorBucket );
            IBucket deviceConnectorBucket = exportData.SystemConfiguration.ConsistencyInspector.GetBucket( BucketType.DeviceConnectorBucket );

            if( pin.Parent == componentConnectorBucket )
            {
                object devicePin;

                // A device pin known to the export is written only as an identifying reference; a
                // true result means it was not yet exported, which is not supported here.
                if( exportData.DevicePins.TryGetValue( pin.Id, out devicePin ) )
                {
                    if( exportData.StartEntity( XmlNames.ExchangeEntityTypeDevicePin, devicePin, ExportLevel.Identifying ) )
                    {
                        throw new NotImplementedException( "External cable harness can only reference device pins that were already exported" );
                    }

                    // Closes the reference opened by StartEntity on the false path.
                    exportData.EndEntity();

                    return;
                }
                else
                {
                    // For an unknown device pin, the id is split on backslashes, for example
                    // Block\ConnA\ConnB\Pin1 gives Block, ConnA, ConnB and Pin1.
                    string[] componentIds = pin.Id.Split( '\\' );

                    // No source object is passed, so the pin is identified purely by the names
                    // written below, starting with the last segment as the pin name.
                    exportData.StartEntity( XmlNames.ExchangeEntityTypeDevicePin, null, ExportLevel.Identifying );

                    exportData.WriteProperty( XmlNames.ExchangePropertyNameName, componentIds[componentIds.Length - 1], true );

                    // Opens one connector level per middle segment from the innermost outward; the
                    // loop below closes the same number of levels.
                    for( int i = componentIds.Length - 2; i >= 1; i-- )
                    {
                        // With four segments, this runs for ConnB (i = 2) and then ConnA (i = 1),
                        // nesting each connector inside the previous one.
                        exportData.StartRelation( XmlNames.ExchangeRelationNameToAttachedPinsInverse, true );
                        exportData.StartEntity( XmlNames.ExchangeEntityTypeConnector, null, ExportLevel.Identifying );
                        exportData.WriteProperty( XmlNames.ExchangePropertyNameName, componentIds[i], true );
                    }

                    exportData.StartRelation( XmlNames.ExchangeRelationNameToAttachedPinsInverse, true );
                    // The first segment names the device block at the outermost level; with no
                    // backslash in the id, that same single segment is also the pin name.
                    exportData.StartEntity( XmlNames.ExchangeEntityTypeDeviceBlock, null, ExportLevel.Identifying );
                    exportData.WriteProperty( XmlNames.ExchangePropertyNameName, componentIds[0], true );
                    // An empty DeviceBlocks relation is opened and closed immediately under the
                    // device block.
                    exportData.StartRelation( XmlNames.ExchangeRelationNameDeviceBlocks, true );
                    exportData.EndRelation();                    
                    exportData.EndEntity();
                    // Closes the relation around the device block, before the connector levels are
                    // unwound.
                    exportData.EndRelation();

                    // Runs once per middle segment, twice in the four-segment example, so it
                    // unwinds exactly the levels the opening loop created.
                    for( int i = 1; i <= componentIds.Length - 2; i++ )
                    {
                        exportData.EndEntity();
                        exportData.EndRelation();
                    }

                    // Closes the device pin entity opened first.
                    exportData.EndEntity();
                }
            }
            else if( pin.Parent == deviceConnectorBucket )
            {
                // The connector pin is resolved through the hardware configuration by the pin's
                // id.
                object connectorPin = this.hardwareTopologyComponent.GetPin( pin.Id );

                // When GetPin gives null, nothing is written for this pin.
                if( connectorPin != null )
                {
                    if( exportData.StartEntity( XmlNames.ExchangeEntityTypeConnectorPin, connectorPin, ExportLevel.Identifying ) )
                    {
                        throw new NotImplementedException( "External cable harness can only reference connector pins that were already exported" );
                    }

                    exportData.EndEntity();

                    return;
                }
            }
            else
            {
                // Raised for any pin whose parent is neither connector bucket.
                throw new System.Exception( "Unexpected pin type" );
            }
        }
    }
}
