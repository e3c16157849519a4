/*
 * Holds the shared export target and the chosen export mode for derived exporters. The constructor
 * turns the mode into two flags, so subclasses test a bool instead of comparing the enum.
 */
using System;
using torneTec.HostCoreServer.ApplicationFrame;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.ModelSupport;
using torneTec.HostCoreServer.SystemConfiguration;
using TorneTec.Hbc.Data;
using torneTec.Hcs.ApplicationId;


namespace torneTec.ConfigurationDesk.ApplicationDataExporter {

    internal abstract class BaseExport {

        internal enum ExportMode {
            Topology, Configuration
        }

        protected readonly ExportData ExportData;
        protected readonly bool ModeTopology;
        protected readonly bool ModeConfiguration;

        protected BaseExport(ExportData exportData, ExportMode mode) {
            ExportData = exportData;
            // For each of the two named modes, exactly one flag is true.
            ModeTopology = mode == ExportMode.Topology;
            ModeConfiguration = mode == ExportMode.Configuration;
        }
    }
}
