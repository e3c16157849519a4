using System;
using System.Linq;
using System.Collections.Generic;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.ApplicationFrame;
using torneTec.HostCoreServer.ModelSupport.ModelConfig;
using torneTec.HostCoreServer.SystemConfiguration;
using torneTec.HostCoreServer.ModelSupport;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Exports the model communication settings.
    /// </summary>
    class ModelCommunicationExport : BaseExport
    {
        ISystemConfiguration isc;
        ICoreApplication coreApplication;

        ModelCommunicationExport(ExportData exportData, ExportMode mode)
            : base(exportData, mode)
        {
        }

        /// <summary>
        /// Export of the TOP mode model exchange.
        /// </summary>
        /// <param name="exportData">The export data (writer, collected data).</param>
        public static void ExportToplogy(ExportData exportData)
        {
            var pmt = new ModelCommunicationExport(exportData, ExportMode.Topology);
            pmt.DoExport();
        }

        /// <summary>
        /// Export of the RTSW mode model exchange.
        /// </summary>
        /// <param name="exportData">The export data (writer, collected data).</param>
        public static void ExportConfiguration(ExportData exportData)
        {
            var pmc = new ModelCommunicationExport(exportData, ExportMode.Configuration);
            pmc.DoExport();
        }

        /// <summary>
        /// Export of the model communication (bundles).
        /// </summary>
        void DoExport()
        {
            isc = ExportData.SystemConfiguration;
            // A null ModelConfigManager or a different manager type ends the export quietly.
            coreApplication = isc.ApplicationId.CoreApplication;

            var modelMgt = coreApplication.ModelConfigManager as ModelConfigManager;
            if (modelMgt == null)
                return;

            // Only topology mode wraps packages in a relation; configuration mode writes bundle
            // entities without it, so StartRelation and EndRelation must use the same check.
            if (ModeTopology)
                ExportData.StartRelation(XmlNames.ExchangeRelationNameCommunicationPackages);

            foreach (IBundle bundle in modelMgt.RootElements)
            {
                // Bundles with no contained blocks are never written, not even as references.
                if (bundle.ContainedBlocks.Any())
                    AddBundle(bundle);
            }

            if (ModeTopology)
                ExportData.EndRelation();
        }

        /// <summary>
        /// Export one bundle
        /// </summary>
        /// <param name="bundle">The communication bundle.</param>
        void AddBundle(IBundle bundle)
        {
            // Export the bundle if it was not already exported
            if (ExportData.IsExported(bundle))
            {
                // A bundle already written is emitted only as a reference with an empty entity
                // type, so each package is fully written once.
                ExportData.StartEntity("", bundle, ExportLevel.Reference);
                ExportData.EndEntity();
                return;
            }

            // reduce the blocks that will be exported
            List<IBlock> blocks = new List<IBlock>();
            // In migrate mode every contained block is kept without the exported and resolved-link
            // checks.
            if (ExportData.MigrateObsolete)
            {
                // The block are in MigrateMode always exported
                blocks.AddRange(bundle.ContainedBlocks);
            }
            else
            {
                // The loop casts each contained block to ModelBlock; a block of another type
                // throws here.
                foreach (ModelBlock block in bundle.ContainedBlocks)
                {
                    if (!ExportData.IsExported(block))
                    {
                        // The block will not be exported, continue with next block
                        continue;
                    }

                    if (!CheckBlockForResolvedLinks(block))
                    {
                        // The block will not be exported, continue with next block
                        continue;
                    }

                    blocks.Add(block);
                }
            }

            // A bundle none of whose blocks qualify is skipped entirely, with no entity and no
            // reference.
            if (blocks.Count > 0)
            {
                // If StartEntity returns false, no properties or block references are written, but
                // EndEntity still closes the entity.
                if (ExportData.StartEntity(XmlNames.ExchangeEntityTypeCommunicationPackage, bundle, ExportLevel.All))
                {
                    ExportData.WriteProperty(XmlNames.ExchangePropertyNameName, bundle.Name, true);
                    ExportData.WriteProperty(XmlNames.ExchangePropertyNameProtocol, GetProtocolString((int) bundle.Protocol),
                        false);

                    ExportData.StartRelation(XmlNames.ExchangeRelationNameToModelCommunicationBlocks);
                    foreach (ModelBlock mb in blocks)
                    {
                        // In migrate mode unexported blocks may be in the list; this check leaves
                        // them out of the references.
                        if (ExportData.IsExported(mb))
                        {
                            // Reference is always possible
                            ExportData.StartEntity("", mb, ExportLevel.Reference);
                            ExportData.EndEntity();
                        }
                    }

                    ExportData.EndRelation();
                }
                ExportData.EndEntity(bundle);
            }
        }

        /// <summary>
        /// Returns true if the model block has a software link whose ports are both exported.
        /// </summary>
        /// <param name="block">The model block.</param>
        /// <returns>True if a software link of the block connects two exported ports.</returns>
        bool CheckBlockForResolvedLinks(ModelBlock block)
        {
            // Only outer ports are collected, so links reaching the block only through inner ports
            // do not count.
            var blockPorts = new List<IPort>(block.OuterPorts.Cast<IPort>());
            var links =
                ExportData.SoftwareLinks.Where(
                    lnk => blockPorts.Contains(lnk.InnerPort) || blockPorts.Contains(lnk.OuterPort));

            foreach (var link in links)
            {
                // Both ports of the link are exported, return true
                if (ExportData.IsExported(link.InnerPort) && ExportData.IsExported(link.OuterPort))
                {
                    // One fully exported link is enough to keep the block.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the protocol as string
        /// </summary>
        /// <param name="n">ProtocolType as enumeration integer.</param>
        /// <returns> The protocol name.</returns>
        string GetProtocolString(int n)
        {
            // The protocol enum is passed as an integer; 0 and 1 map to names, and any other value
            // is written as "Undefined".
            switch (n)
            {
                case 0: //Blocking
                    return "Blocking";
                case 1: //Non-blocking
                    return "Non-blocking";
                default: //undefined
                    return "Undefined";
            }
        }
    }
}
