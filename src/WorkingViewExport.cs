/*
 * Writes the working-views relation by walking the system's top-level arrangement groups depth
 * first through ExportData. Groups of the concrete ArrangementGroup class become folder entities
 * holding their subgroups; every other group becomes a working view whose referenced-elements
 * relation identifies its ports and some function blocks. Ports go to the device, function library
 * or model exporter according to their main block type. Three function block type names are
 * written here as fixed chains of untracked identifying entities. Start and End calls are matched
 * in reverse order so the XML nesting stays balanced.
 */
using System;
using System.Linq;
using torneTec.HostCoreServer.IOFunctionLibrary;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class WorkingViewExport
    {
        private readonly ExportData exportData;
        private WorkingViewExport(ExportData exportData)
        {
            this.exportData = exportData;
        }

        /// <summary>
        /// The caller's writer must be inside an open element such as the root, because the
        /// relation is written at the current position.
        /// </summary>
        public static void Export(ExportData exportData)
        {
            var export = new WorkingViewExport(exportData);
            export.DoExport();
        }

        private void DoExport()
        {
            this.exportData.StartRelation(XmlNames.ExchangeRelationNameWorkingViews);
            foreach (var workingView in this.exportData.SystemConfiguration.GetTopLevelArrangementGroups())
            {
                this.AddWorkingViews(workingView);
            }
            this.exportData.EndRelation();
        }

        private void AddWorkingViews(IArrangementGroup arrangementGroup)
        {
            // Only the concrete ArrangementGroup class counts as a folder; any other
            // IArrangementGroup implementation is exported as a working view.
            var isFolder = arrangementGroup is ArrangementGroup;
            // The group is the tracked reference at All level, so it gets an id, and
            // EndEntity(arrangementGroup) below marks it finished, which turns later StartEntity
            // calls for it into references.
            this.exportData.StartEntity(isFolder ? XmlNames.ExchangeEntityTypeWorkingViewGroup : XmlNames.ExchangeEntityTypeWorkingView, arrangementGroup, ExportLevel.All);
            this.exportData.WriteProperty(XmlNames.ExchangePropertyNameName, arrangementGroup.Name, true);
            if (isFolder)
            {
                // A folder without subgroups gets only its name, with no provided-elements
                // relation.
                if (arrangementGroup.SubGroups.Any())
                {
                    this.exportData.StartRelation(XmlNames.ExchangeRelationNameToProvidedElements);
                    foreach (var subArrangementGroup in arrangementGroup.SubGroups)
                    {
                        this.AddWorkingViews(subArrangementGroup);
                    }
                    this.exportData.EndRelation();
                }
            }
            else
            {
                this.ReferenceElements(arrangementGroup);
            }
            this.exportData.EndEntity(arrangementGroup);
        }

        private void ReferenceElements(IArrangementGroup arrangementGroup)
        {
            // With no ports and no function blocks at all the referenced-elements relation is
            // left out.
            if (!arrangementGroup.Ports.Any() && !arrangementGroup.Blocks.Any(b => b.Component == ComponentType.FunctionBlock))
            {
                return;
            }
            // The guard above counts ports before filtering, so a view whose ports are all
            // disabled still gets this relation, left empty.
            exportData.StartRelation(XmlNames.ExchangeRelationNameToReferencedElements);
            // Only enabled ports are written, and obsolete ones only when MigrateObsolete is set.
            foreach (var port in arrangementGroup.Ports.Where(p => p.Enabled && (this.exportData.MigrateObsolete || !Equals(p.PortState, PortState.Obsolete))))
            {
                // Ports whose main block has any other block type are skipped without output.
                switch (port.MainBlock.BlockType)
                {
                    case BlockType.Device:
                        DeviceExport.IdentifyPort(port, this.exportData);
                        break;
                    case BlockType.FunctionLibrary:
                        FunctionLibraryExport.IdentifyPort(port, this.exportData);
                        break;
                    case BlockType.Model:
                        ModelExport.IdentifyPort(port, this.exportData);
                        break;
                }
            }

            //we only export the used AIP Blocks by reference (they are not used via a port but via a function block)
            foreach (var functionBlock in arrangementGroup.Blocks.Where(b => b.Component == ComponentType.FunctionBlock).OfType<FunctionBlock>())
            {
                // Other type names write nothing, and OfType above already dropped blocks marked
                // as function blocks that are not of the FunctionBlock class.
                switch (functionBlock.FunctionBlockTypeName)
                {
                    case "Gigalink":
                        // From outside in, the chain is a signal conditioning entity, its provider
                        // function block named by the CustomName config value, and that block's
                        // type named Gigalink. Null references give each entity a fresh untracked
                        // id, and the End calls then close three entities and two relations in
                        // reverse order.
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeSignalConditioning, null, ExportLevel.Identifying);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToProviders, true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionBlock, null, ExportLevel.Identifying);
                        exportData.WriteProperty(XmlNames.ExchangePropertyNameName,functionBlock.GetConfigParameterValue("CustomName"),true);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToTypes,true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionBlockType, null, ExportLevel.Identifying);
                        // An identifying function-block-types relation is opened and closed empty
                        // before the type's name property.
                        exportData.StartRelation(XmlNames.ExchangeRelationNameFunctionBlockTypes, true);
                        exportData.EndRelation();
                        exportData.WriteProperty(XmlNames.ExchangePropertyNameName, "Gigalink", true);
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        break;
                    case "TypeA_EngineMaster":
                        // The same chain as Gigalink inside an extra logical signal entity, so
                        // after the empty relation four entities and three relations are closed.
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeLogicalSignal, null, ExportLevel.Identifying);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToProviders, true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeSignalConditioning, null, ExportLevel.Identifying);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToProviders, true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionBlock, null, ExportLevel.Identifying);
                        // Only this case builds the block name from a fixed prefix; the other two
                        // cases use CustomName unchanged.
                        exportData.WriteProperty(XmlNames.ExchangePropertyNameName, "Angular Clock Setup of " + functionBlock.GetConfigParameterValue("CustomName"), true);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToTypes,true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionBlockType, null, ExportLevel.Identifying);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameFunctionBlockTypes, true);
                        exportData.EndRelation();
                        exportData.WriteProperty(XmlNames.ExchangePropertyNameName, "Angular Clock Setup", true);
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        break;
                    case "SmartHil_PowerSupplyControl":
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeLogicalSignal, null, ExportLevel.Identifying);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToProviders, true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeSignalConditioning, null, ExportLevel.Identifying);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToProviders, true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionBlock, null, ExportLevel.Identifying);
                        exportData.WriteProperty(XmlNames.ExchangePropertyNameName, functionBlock.GetConfigParameterValue("CustomName"), true);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameToTypes,true);
                        exportData.StartEntity(XmlNames.ExchangeEntityTypeFunctionBlockType, null, ExportLevel.Identifying);
                        exportData.StartRelation(XmlNames.ExchangeRelationNameFunctionBlockTypes, true);
                        exportData.EndRelation();
                        exportData.WriteProperty(XmlNames.ExchangePropertyNameName, "Power Supply Control", true);
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        exportData.EndRelation();
                        exportData.EndEntity();
                        break;
                }
            }
            // Closes the referenced-elements relation; the early return above skips both its
            // opening and this close.
            exportData.EndRelation();
        }
    }
}
