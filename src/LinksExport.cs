using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.DeviceTopology;
using torneTec.HostCoreServer.IOFunctionLibrary;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Exports the links (logical/Electrical and Software).
    /// </summary>
    /// <remarks>Only processes the links that belong to one of the exported device nodes.</remarks>
    internal class LinksExport
    {
        //The export data (writer, collected data).
        readonly ExportData exportData;
        //The export mode (logical/electrical or software).
        readonly ExportMode exportMode;

        /// <summary>
        /// Construction of the links exporter.
        /// </summary>
        /// <param name="exportData">The export data (writer, collected data).</param>
        /// <param name="exportMode">The export mode (logical/electrical or software).</param>
        LinksExport(ExportData exportData, ExportMode exportMode)
        {
            this.exportData = exportData;
            this.exportMode = exportMode;
        }

        /// <summary>
        /// Export of the logical/electrical links.
        /// </summary>
        /// <param name="exportData">The export data (writer, collected data).</param>
        public static void ExportLogicalElectricalLinks(ExportData exportData)
        {
            // The constructor is private, so these two factory methods are the only way to run a
            // links export; each call walks its collection once.
            var exporter = new LinksExport(exportData, ExportMode.LogicalElectrical);
            exporter.DoExport();
        }

        /// <summary>
        /// Export of the software links.
        /// </summary>
        /// <param name="exportData">The export data (writer, collected data).</param>
        public static void ExportSoftwareLinks(ExportData exportData)
        {
            var exporter = new LinksExport(exportData, ExportMode.Software);
            exporter.DoExport();
        }

        /// <summary>
        /// Export of the links.
        /// </summary>
        void DoExport()
        {
            string relation;
            string entity;
            HashSet<ILink> linkCollection;
            FunctionBlock parentBlock;

            //Initializes values according to the export mode and current export level.
            switch (exportMode)
            {
                    //Electrical Link Information
                case ExportMode.LogicalElectrical:
                    relation = XmlNames.ExchangeRelationNameLogicalElectricalLinks;
                    entity = XmlNames.ExchangeEntityTypeLogicalElectricalLink;
                    linkCollection = exportData.LogicalElectricalLinks;
                    break;
                case ExportMode.Software:
                    relation = XmlNames.ExchangeRelationNameSoftwareLinks;
                    entity = XmlNames.ExchangeEntityTypeSoftwareLink;
                    linkCollection = exportData.SoftwareLinks;
                    break;
                default:
                    linkCollection = new HashSet<ILink>();
                    relation = "";
                    entity = "";
                    break;
            }
            // An empty collection writes no relation at all, so no empty relation element appears
            // in the output; the default branch also ends here.
            if (!linkCollection.Any())
                return;

            // Every StartRelation must be matched by the EndRelation after the loop, even if every
            // link is skipped.
            exportData.StartRelation(relation);

            foreach (ILink link in linkCollection)
            {
                //Links that include an event are not exported.
                if (link.InnerPort is FunctionEvent || link.OuterPort is FunctionEvent)
                    continue;

                // A link is dropped if either end is disabled; both ports must be enabled.
                if (!link.InnerPort.Enabled || !link.OuterPort.Enabled)
                    continue;

                //unresolvedFunctionBlocks will be skipped during the export 
                //because that masks logical links will also be created during the creation of the mask port.

                var innerFunctionPort = link.InnerPort as FunctionPort;
                // Only the inner port is checked for an unresolved parent block; the outer port is
                // not.
                if (innerFunctionPort != null)
                {
                    // Skip any port that belongs to an unresolved block
                    parentBlock = (FunctionBlock)innerFunctionPort.FunctionBlock;
                    // The result of this call is discarded; only IsUnresolved decides whether the
                    // link is skipped.
                    FunctionLibraryExport.IsCustomFunction(parentBlock);
                    if (FunctionLibraryExport.IsUnresolved(parentBlock))
                        continue;
                }

                //Links that include a port not belonging to an exported entity are not included
                if (exportData.MigrateObsolete ||
                    (exportData.IsExported(link.InnerPort) && exportData.IsExported(link.OuterPort)))
                {
                    // Write a single link
                    exportData.StartEntity(entity, link, ExportLevel.All);

                    // The nested relation must be closed before EndEntity so the writer's open
                    // elements stay balanced.
                    exportData.StartRelation(XmlNames.ExchangeRelationNameToConnectedPorts, true);

                    // Inner port is referenced before outer port, so the written order of
                    // connected ports is always inner then outer.
                    ReferencePort(link.InnerPort);
                    ReferencePort(link.OuterPort);

                    exportData.EndRelation();

                    exportData.EndEntity(link);
                }
            }
            exportData.EndRelation();
        }

        /// <summary>
        /// Write a reference to the port, that belongs to an exported entity.
        /// </summary>
        /// <param name="port">Reference to the port.</param>
        void ReferencePort(IPort port)
        {
            // A link with a null port fails here rather than writing a half-formed reference.
            if (port == null)
                throw new ArgumentNullException();
            switch (port.MainBlock.BlockType)
            {
                case BlockType.Device:
                    DeviceExport.IdentifyPort(port, exportData);
                    break;
                case BlockType.FunctionLibrary:
                    FunctionLibraryExport.IdentifyPort(port, exportData);
                    break;
                case BlockType.Model:
                    ModelExport.IdentifyPort(port, exportData);
                    break;
                // Ports whose main block is none of the three known types write no reference,
                // leaving the relation with fewer than two ports.
                default:
                    break;
            }
        }
    }
}
