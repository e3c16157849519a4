/*
 * Writes the build configuration options of the system configuration into the export. It produces
 * one real-time application options entity built from two context nodes, then one application
 * process options entity per build configuration. The internal objects are reached through
 * reflection, by member name, from BuildConfigManagement down to each compiler settings root node.
 * Each Export call creates a new instance that holds only the two passed objects. While each
 * application process options entity is written, its build configuration is also added to the
 * analyzed configuration whose application process name matches one of its assigned models.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    internal class BuildConfigurationExport
    {
        private readonly ExportData exportData;
        /// <summary>
        /// Shared with the caller. AddApplicationProcessOptions adds to the
        /// AssignedApplicationProcessOptions lists of its analyzed configurations.
        /// </summary>
        private readonly TaskConfigurationAnalizer taskConfigAnalizer;

        private BuildConfigurationExport(ExportData exportData, TaskConfigurationAnalizer taskConfigAnalizer)
        {
            this.exportData = exportData;
            this.taskConfigAnalizer = taskConfigAnalizer;
        }

        /// <summary>
        /// Export build configration option parts 
        ///     of the uploaded application data
        /// </summary>
        /// <param name="exportData"></param>
        /// <param name="taskConfigAnalizer"></param>
        public static void Export(ExportData exportData, TaskConfigurationAnalizer taskConfigAnalizer)
        {
            var buildConfigExportTmp = new BuildConfigurationExport(exportData, taskConfigAnalizer);
            buildConfigExportTmp.DoExport();
        }

        /// <summary>
        /// Export data
        /// </summary>
        private void DoExport()
        {
            var buildConfig = exportData.SystemConfiguration.BuildConfigManagement;
            var bcType = buildConfig.GetType();

            // These flags match both public and non-public instance members, and
            // GetGetMethod(true) also returns a non-public getter. The property must exist on the
            // runtime type: GetProperty returns null otherwise, and the next call then throws.
            PropertyInfo usedContextsPropInfo = bcType.GetProperty("Contexts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var usedContexts = (Dictionary<string, IConsistentElement>)usedContextsPropInfo.GetGetMethod(true).Invoke(buildConfig, new object[] { });

            // Each StartRelation is closed by EndRelation only after all entities inside it have
            // been written.
            exportData.StartRelation(XmlNames.ExchangeRelationNameToRealTimeApplicationOptions);
            this.AddRealTimeApplicationOptions(usedContexts);
            exportData.EndRelation();

            PropertyInfo configuratorPropInfo = bcType.GetProperty("BuildConfigConfigurator", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var configurator = configuratorPropInfo.GetGetMethod(true).Invoke(buildConfig, new object[] { });

            PropertyInfo buildConfigListPropInfo = configurator.GetType().GetProperty("BuildConfigList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // If the list is empty, the relation below is opened and closed with no entities in
            // it.
            var buildConfigList = (List<IBuildConfigTreeElement>)buildConfigListPropInfo.GetGetMethod(true).Invoke(configurator, new object[] { });


            exportData.StartRelation(XmlNames.ExchangeRelationNameToApplicationProcessOptions);
            foreach (var bc in buildConfigList)
            {
                // compilerSettings is read as a property and compilerSettingsRootNode as a field,
                // each by its exact name.
                PropertyInfo compilerSettingsPropInfo = bc.GetType().GetProperty("compilerSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                var compilerSettings = compilerSettingsPropInfo.GetGetMethod(true).Invoke(bc, new object[] { });
                FieldInfo compilerSettingsRootNodeFieldInfo = compilerSettings.GetType().GetField("compilerSettingsRootNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                var compilerSettingsRootNode = (ConsistentNode)compilerSettingsRootNodeFieldInfo.GetValue(compilerSettings);

                this.AddApplicationProcessOptions(compilerSettingsRootNode, bc);
            }

            exportData.EndRelation();
        }

        /// <summary>
        /// Export RealTimeApplication options element
        /// </summary>
        /// <param name="contextsElements"></param>
        private void AddRealTimeApplicationOptions(Dictionary<string, IConsistentElement> contextsElements)
        {
            // The Dictionary indexer throws KeyNotFoundException if either key is missing, and the
            // casts require both values to be ConsistentNode.
            ConsistentNode buildConfigData = (ConsistentNode)contextsElements["BuildConfigData"];
            ConsistentNode taskStartupConfiguration = (ConsistentNode)contextsElements["TaskStartupConfiguration"];

            // The entity has no source object. Both nodes write through the same mapping XPath:
            // task startup values first, then build configuration data.
            exportData.StartEntity(XmlNames.ExchangeEntityTypeRealTimeApplicationOptions, null, ExportLevel.All);
            MappingRuleHelper.AddPropertiesXPath(taskStartupConfiguration, XmlNames.MappingXPathRealTimeApplicationOption, this.exportData);
            MappingRuleHelper.AddPropertiesXPath(buildConfigData, XmlNames.MappingXPathRealTimeApplicationOption, this.exportData);
            exportData.EndEntity();
        }

        /// <summary>
        /// Export ApplicationProcess options element
        /// </summary>
        /// <param name="cnCompilerSettings"></param>
        /// <param name="buildConfig"></param>
        private void AddApplicationProcessOptions(IConsistentNode cnCompilerSettings, IBuildConfigTreeElement buildConfig)
        {
            // The build configuration is the source of this entity and is passed to EndEntity as
            // well, which pairs this Start/End.
            exportData.StartEntity(XmlNames.ExchangeEntityTypeApplicationProcessOptions, buildConfig, ExportLevel.All);
            MappingRuleHelper.AddPropertiesXPath(cnCompilerSettings, buildConfig, XmlNames.MappingXPathRealTimeApplicationPartOption, this.exportData);
            exportData.EndEntity(buildConfig);

            // These flags match only non-public instance properties, so a public
            // assignedModelsList would not be found.
            var propInfo = buildConfig.GetType().GetProperty("assignedModelsList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var assignedModelsList = (IEnumerable<object>)propInfo.GetValue(buildConfig, null);
            foreach (var assignedModel in assignedModelsList)
            {
                var implementationPackage = assignedModel as IBuildConfigTreeElement;
                if (implementationPackage != null)
                {
                    // Matching is by name. Only the first matching analyzed configuration receives
                    // the build configuration, and a name with no match is ignored.
                    var analizedConfiguration = taskConfigAnalizer.AnalizedConfigurations.FirstOrDefault(ac => ac.ApplicationProcess.Name.Equals(implementationPackage.Name));
                    if (analizedConfiguration != null)
                    { 
                        analizedConfiguration.ApplicationProcess.AssignedApplicationProcessOptions.Add(buildConfig);
                    }
                }
            }
        }
    }
}
